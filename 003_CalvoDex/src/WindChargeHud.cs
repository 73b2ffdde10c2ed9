using UnityEngine;

namespace CalvoDex;

/// <summary>
/// The staff-free Wind Impulse charge bar, shown while a charge runs: the track, the part the
/// equipped ring allows, the charge so far, and both as percentages of the full range.
/// </summary>
internal sealed class WindChargeHud : MonoBehaviour
{
    private const float Width = 240f;
    private const float Height = 14f;

    private void OnGUI()
    {
        if (!StaffFreeWindImpulse.IsCharging)
            return;
        float charge = StaffFreeWindImpulse.ChargeFraction;
        float limit = StaffFreeWindImpulse.LimitFraction;
        float left = (Screen.width - Width) * 0.5f;
        float top = Screen.height * 0.65f;
        GUI.Box(new Rect(left, top, Width, Height), GUIContent.none);
        GUI.Box(new Rect(left, top, Width * limit, Height), GUIContent.none);
        GUI.Box(new Rect(left, top, Width * charge, Height), GUIContent.none);
        GUI.Label(new Rect(left, top + Height + 2f, Width, 22f),
            "Wind Impulse charge " + Mathf.RoundToInt(charge * 100f) + "% (ring limit " + Mathf.RoundToInt(limit * 100f) + "%)");
    }
}
