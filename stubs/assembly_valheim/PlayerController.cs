// Stand-in for the game's class (assembly_valheim), written from the add-on's calls; not the game's code.
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>Turns the local player's keys and mouse into its movement, look, attacks and block.</summary>
public partial class PlayerController : MonoBehaviour
{
    public float m_mouseSensitivity = 2f;

    Player m_character;
    float m_yaw, m_pitch;

    void Awake() => m_character = GetComponent<Player>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    bool TakeInput(bool look)
    {
        return m_character == Player.m_localPlayer && !InventoryGui.IsVisible() && !Minimap.IsOpen() && !Menu.IsVisible() &&
               !TextInput.IsVisible() && !UnifiedPopup.IsVisible() && !Console.IsVisible() && (Chat.instance == null || !Chat.instance.HasFocus());
    }

    void Update()
    {
        if (m_character == null || m_character != Player.m_localPlayer || m_character.IsDead()) return;
        if (!TakeInput(false))
        {
            m_character.SetMoveDir(Vector3.zero);
            m_character.SetBlocking(false);
            return;
        }
        // The mouse turns (X) and tilts (Y, up looks up) the view; the body only turns.
        m_yaw += Input.GetAxis("Mouse X") * m_mouseSensitivity;
        m_pitch = Mathf.Clamp(m_pitch - Input.GetAxis("Mouse Y") * m_mouseSensitivity, -89f, 89f);
        var rotation = Quaternion.Euler(0f, m_yaw, 0f);
        m_character.SetLookDir(Quaternion.Euler(m_pitch, m_yaw, 0f) * Vector3.forward);
        Vector3 move = Vector3.zero;
        if (ZInput.GetButton("Forward")) move += Vector3.forward;
        if (ZInput.GetButton("Backward")) move += Vector3.back;
        if (ZInput.GetButton("Left")) move += Vector3.left;
        if (ZInput.GetButton("Right")) move += Vector3.right;
        m_character.SetMoveDir(rotation * move.normalized);
        m_character.SetRun(ZInput.GetButton("Run"));
        if (ZInput.GetButtonDown("Jump")) m_character.Jump();
        m_character.SetBlocking(ZInput.GetButton("Block"));
        if (ZInput.GetButtonDown("Attack")) m_character.StartAttack(null, false);
        if (ZInput.GetButtonDown("SecondaryAttack")) m_character.StartAttack(null, true);
    }
}
