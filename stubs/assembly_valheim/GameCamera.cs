// Stand-in for the game's class (assembly_valheim), written from the add-ons' calls; not the game's code.
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// The third-person camera: each frame it decides whether the mouse is captured, sits behind the local
/// player's eyes along the look direction, and shakes while a shake's strength lasts.
/// </summary>
public partial class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    public float m_fov = 65f;
    public float m_smoothness = 0.1f;
    public float m_distance = 4f;

    float m_shakeIntensity;
    Camera m_camera;

    void Awake()
    {
        instance = this;
        m_camera = GetComponent<Camera>();
        if (m_camera == null) m_camera = gameObject.AddComponent<Camera>();
    }

    void OnDestroy() { if (instance == this) instance = null; }

    void LateUpdate()
    {
        float dt = Time.deltaTime;
        UpdateMouseCapture();
        if (Player.m_localPlayer != null)
        {
            GetCameraPosition(dt, out Vector3 position, out Quaternion rotation);
            transform.SetPositionAndRotation(position, rotation);
        }
        UpdateCameraShake(dt);
        m_camera.fieldOfView = m_fov;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateMouseCapture()
    {
        bool free = Console.IsVisible() || Minimap.IsOpen() || InventoryGui.IsVisible();
        Cursor.lockState = free ? CursorLockMode.None : CursorLockMode.Locked;
        Cursor.visible = free;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void GetCameraPosition(float dt, out Vector3 pos, out Quaternion rot)
    {
        Player player = Player.m_localPlayer;
        Vector3 look = player.GetLookDir();
        if (look.sqrMagnitude < 0.0001f) look = player.transform.forward;
        rot = Quaternion.LookRotation(look);
        pos = player.GetEyePoint() - look.normalized * m_distance;
    }

    /// <summary>Shakes the camera when it is within range of the point, more the nearer it is.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddShake(Vector3 point, float range, float strength, bool continous)
    {
        float distance = Vector3.Distance(point, transform.position);
        if (range <= 0f || distance > range) return;
        m_shakeIntensity = Mathf.Max(m_shakeIntensity, strength * (1f - distance / range));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateCameraShake(float dt)
    {
        if (m_shakeIntensity <= 0f) return;
        transform.position += Random.insideUnitSphere * (m_shakeIntensity * 0.05f);
        m_shakeIntensity = Mathf.Max(0f, m_shakeIntensity - dt * 2f);
    }
}
