// Stand-in for the game's class (assembly_valheim), written from the add-ons' calls; not the game's code.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Splatform
{
    /// <summary>A platform user id (the author of a map pin).</summary>
    public struct PlatformUserID
    {
        public string m_id;
    }
}

/// <summary>
/// The map: pins with a name, icon and position, and the large map, opened with the Map button, on which a
/// screen point stands for a world point around the player.
/// </summary>
public partial class Minimap : MonoBehaviour
{
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Icon4 }

    public enum MapMode { Small, Large }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Sprite m_icon;
        public Vector3 m_pos;
        public bool m_save;
        public bool m_checked;
        public long m_ownerID;
        public Splatform.PlatformUserID m_author;
        public bool m_doubleSize;
        public Image m_iconElement;
    }

    public static Minimap instance;

    public List<PinData> m_pins = new List<PinData>();
    public bool m_pinUpdateRequired;
    public GameObject m_smallRoot;
    public MapMode m_mode = MapMode.Small;
    /// <summary>World metres per screen pixel on the large map.</summary>
    public float m_largeScale = 2f;

    void Awake()
    {
        instance = this;
        m_smallRoot = new GameObject("small map");
        m_smallRoot.transform.SetParent(transform, false);
    }

    void OnDestroy() { if (instance == this) instance = null; }

    void Update()
    {
        if (ZInput.GetButtonDown("Map") && !Console.IsVisible())
            m_mode = m_mode == MapMode.Large ? MapMode.Small : MapMode.Large;
        m_pinUpdateRequired = false;
    }

    /// <summary>The large map shows each pin with its name and icon where it stands.</summary>
    void OnGUI()
    {
        if (m_mode != MapMode.Large) return;
        foreach (PinData pin in m_pins)
            GUI.Label(new Rect(0f, 0f, 200f, 20f), $"pin {pin.m_name} ({pin.m_pos.x:0}, {pin.m_pos.z:0})" + (pin.m_icon != null ? " " + pin.m_icon.name : ""));
    }

    public static bool IsOpen() => instance != null && instance.m_mode == MapMode.Large;

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L, Splatform.PlatformUserID author = default)
    {
        var pin = new PinData { m_name = name, m_type = type, m_pos = pos, m_save = save, m_checked = isChecked, m_ownerID = ownerID, m_author = author };
        m_pins.Add(pin);
        m_pinUpdateRequired = true;
        return pin;
    }

    public void RemovePin(PinData pin)
    {
        if (m_pins.Remove(pin)) m_pinUpdateRequired = true;
    }

    /// <summary>Removes the pin nearest the point within the radius; true when one was removed.</summary>
    public bool RemovePin(Vector3 pos, float radius)
    {
        PinData nearest = null;
        float best = radius;
        foreach (PinData pin in m_pins)
        {
            float distance = Vector3.Distance(new Vector3(pin.m_pos.x, 0f, pin.m_pos.z), new Vector3(pos.x, 0f, pos.z));
            if (distance <= best) { best = distance; nearest = pin; }
        }
        if (nearest == null) return false;
        RemovePin(nearest);
        return true;
    }

    public bool IsExplored(Vector3 worldPoint) => true;

    /// <summary>The world point under a screen point of the large map (centred on the local player).</summary>
    Vector3 ScreenToWorldPoint(Vector3 mousePos)
    {
        Vector3 center = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
        return new Vector3(center.x + (mousePos.x - Screen.width * 0.5f) * m_largeScale, 0f, center.z + (mousePos.y - Screen.height * 0.5f) * m_largeScale);
    }
}
