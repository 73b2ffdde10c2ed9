// Stand-in for BepInEx's value <-> text conversion of .cfg settings (BepInEx.Configuration), written from the add-ons' calls.
using System;
using System.Globalization;
using System.Linq;

namespace BepInEx.Configuration
{
    /// <summary>Writes and reads the setting types the add-ons bind: bool, int, float, string, enums, KeyboardShortcut and Vector3 (written "x, y, z").</summary>
    public static class TomlTypeConverter
    {
        public static bool CanConvert(Type type) =>
            type == typeof(bool) || type == typeof(int) || type == typeof(float) || type == typeof(string) || type.IsEnum || type == typeof(KeyboardShortcut) || type == typeof(UnityEngine.Vector3);

        public static string ConvertToString(object value, Type valueType)
        {
            if (valueType == typeof(bool)) return (bool)value ? "true" : "false";
            if (valueType == typeof(KeyboardShortcut)) return ((KeyboardShortcut)value).Serialize();
            // Strings are written as they stand in this stub, while BepInEx escapes backslashes,
            // quotes and control characters before writing them.
            if (valueType == typeof(string)) return (string)value ?? string.Empty;
            if (valueType == typeof(int) || valueType == typeof(float) || valueType.IsEnum) return Convert.ToString(value, CultureInfo.InvariantCulture);
            if (valueType == typeof(UnityEngine.Vector3))
            {
                var v = (UnityEngine.Vector3)value;
                // This stub writes a Vector3 as "x, y, z", while BepInEx writes it as JsonUtility
                // JSON.
                return string.Join(", ", new[] { v.x, v.y, v.z }.Select(c => c.ToString(CultureInfo.InvariantCulture)));
            }
            throw new ArgumentException("Setting type not supported: " + valueType);
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            if (valueType == typeof(bool)) return bool.Parse(value);
            if (valueType == typeof(int)) return int.Parse(value, NumberStyles.Integer, CultureInfo.InvariantCulture);
            if (valueType == typeof(float)) return float.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);
            if (valueType == typeof(string)) return value;
            if (valueType.IsEnum) return Enum.Parse(valueType, value, true);
            if (valueType == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(value);
            if (valueType == typeof(UnityEngine.Vector3))
            {
                var c = value.Split(',').Select(p => float.Parse(p.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture)).ToArray();
                return new UnityEngine.Vector3(c[0], c[1], c[2]);
            }
            throw new ArgumentException("Setting type not supported: " + valueType);
        }
    }
}
