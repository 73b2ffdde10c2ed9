// Stand-in for BepInEx's acceptable-value rules (BepInEx.Configuration), written from the add-ons' calls.
using System;
using System.Linq;

namespace BepInEx.Configuration
{
    /// <summary>A rule that a setting's value must follow; Clamp turns any value into one it accepts.</summary>
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    /// <summary>Values between MinValue and MaxValue; anything outside is clamped to the nearer bound.</summary>
    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            if (minValue == null) throw new ArgumentNullException(nameof(minValue));
            if (maxValue == null) throw new ArgumentNullException(nameof(maxValue));
            if (minValue.CompareTo(maxValue) >= 0) throw new ArgumentException("minValue has to be lower than maxValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;
        public override string ToDescriptionString() => FormattableString.Invariant($"# Acceptable value range: From {MinValue} to {MaxValue}");
    }

    /// <summary>One of a fixed list of values; any other value is replaced by the list's first entry.</summary>
    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public AcceptableValueList(params T[] acceptableValues)
        {
            if (acceptableValues == null) throw new ArgumentNullException(nameof(acceptableValues));
            if (acceptableValues.Length == 0) throw new ArgumentException("At least one acceptable value is needed", nameof(acceptableValues));
            AcceptableValues = acceptableValues;
        }

        public T[] AcceptableValues { get; }

        public override object Clamp(object value) => IsValid(value) ? value : AcceptableValues[0];
        public override bool IsValid(object value) => value is T v && AcceptableValues.Any(x => x.Equals(v));
        public override string ToDescriptionString() => "# Acceptable values: " + string.Join(", ", AcceptableValues);
    }
}
