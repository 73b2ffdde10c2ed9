/*
 * Plays the game's sound clips at world positions for hammer events. Distant thunder works out a
 * delay, volume and pitch from the local player's distance through ThunderAcoustics and schedules
 * the sound when it is delayed; PlayVanillaSound relays every request to other players and then
 * plays a one-shot copy of the prefab's first AudioSource settings.
 */
using ValheimMjolnir.Core.Gameplay;
using ValheimMjolnir.Gameplay;
using ValheimMjolnir.Configuration;
using UnityEngine;
namespace ValheimMjolnir.Presentation;

internal static partial class MjolnirEffects
{
    internal static void CreateDistantThunder(Vector3 origin, MjolnirConfig config, string prefabName = "sfx_thunder")
    {
        // Only the local player's distance matters, so each machine hears its own delay and
        // loudness for the same strike.
        if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null || !config.DistantThunderEnabled.Value) return;
        var player = Player.m_localPlayer;
        if (player == null || !player) return;

        var distance = Vector3.Distance(player.transform.position, origin);
        var range = config.DistantThunderRange.Value;
        // A false result (for example beyond the configured range) plays nothing.
        if (!ThunderAcoustics.TryResolve(distance, range, out var delay, out var volume)) return;
        var pitch = ThunderAcoustics.PitchScale(distance, range);
        // Delay is snapped to 0.05 s steps; a result of zero or less plays at once rather than
        // through a scheduled step.
        delay = ThunderAcoustics.Quantize(delay, 0.05f);

        if (delay <= 0f)
        {
            PlayVanillaSound(prefabName, origin, volume, pitch);
            return;
        }

        Schedule(new[] { new MjolnirPresentationStep(delay, () => PlayVanillaSound(prefabName, origin, volume, pitch)) });
    }

    internal static void PlayVanillaSound(string prefabName, Vector3 position) =>
        PlayVanillaSound(prefabName, position, 1f, 1f);

    internal static void PlayVanillaSound(
        string prefabName,
        Vector3 position,
        float volumeScale,
        float pitchScale)
    {
        // Relayed before the device check, so a machine that never plays audio still forwards the
        // sound.
        StormMultiplayerVisual.VanillaSound(prefabName, position, volumeScale, pitchScale);
        if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null
            || ZNetScene.instance == null)
            return;
        var prefab = ZNetScene.instance.GetPrefab(prefabName);
        var source = prefab != null ? prefab.GetComponentInChildren<AudioSource>() : null;
        if (source == null || source.clip == null)
            return;

        var clone = new GameObject("Jalledex_Mjolnir_SFX_" + prefabName)
        {
            transform = { position = position }
        };
        var player = clone.AddComponent<AudioSource>();
        player.clip = source.clip;
        player.outputAudioMixerGroup = source.outputAudioMixerGroup;
        player.spatialBlend = source.spatialBlend;
        player.rolloffMode = source.rolloffMode;
        player.minDistance = source.minDistance;
        player.maxDistance = source.maxDistance;
        // Volume scale is clamped to 0..1 so it can only quiet the clip, and pitch scale to
        // 0.25..2.
        player.volume = source.volume * Mathf.Clamp01(volumeScale);
        player.pitch = source.pitch * Mathf.Clamp(pitchScale, 0.25f, 2f);
        player.Play();
        // The temporary object is destroyed 0.1 s after the clip's length.
        Object.Destroy(clone, player.clip.length + 0.1f);
    }
}
