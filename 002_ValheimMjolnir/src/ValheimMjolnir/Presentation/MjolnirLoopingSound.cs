/*
 * Plays one looping AudioSource per sound cue under an anchor transform and eases its volume and
 * pitch toward a requested intensity each frame. Attach either reuses the cue's existing loop
 * beneath the anchor or builds a new child object for it. Callers then drive the loop with
 * SetLevel and end it with Release. While releasing, Update fades the volume to zero, then stops
 * the source and disables itself until SetLevel wakes it again.
 */
using UnityEngine;
using ValheimMjolnir.Core.Gameplay;
using ValheimMjolnir.Configuration;

namespace ValheimMjolnir.Presentation;

internal sealed class MjolnirLoopingSound : MonoBehaviour
{
    private AudioSource source;
    private MjolnirConfig config;
    private MjolnirSoundCue cue;
    private float targetLevel;
    private float currentVolume;
    private float currentPitch = 1f;
    private bool releasing;

    internal static MjolnirLoopingSound Attach(MjolnirSoundCue cue, Transform anchor, MjolnirConfig settings)
    {
        if (anchor == null || !MjolnirAudio.Enabled(settings))
        {
            return null;
        }

        AudioSource template = MjolnirAudio.Template(cue);
        if (template == null || template.clip == null)
        {
            return null;
        }

        // Inactive children are searched too, so a loop that was hidden earlier is revived instead
        // of duplicated; its previous targetLevel is kept.
        foreach (MjolnirLoopingSound existing in anchor.GetComponentsInChildren<MjolnirLoopingSound>(true))
        {
            if (existing != null && existing.cue == cue)
            {
                existing.gameObject.SetActive(true);
                existing.config = settings;
                existing.releasing = false;
                existing.enabled = true;
                return existing;
            }
        }

        GameObject loop = new($"Jalledex_Mjolnir_Loop_{cue}");
        loop.transform.SetParent(anchor, false);
        loop.transform.localPosition = Vector3.zero;
        MjolnirLoopingSound result = loop.AddComponent<MjolnirLoopingSound>();
        result.Build(cue, settings, template);
        return result;
    }

    private void Build(MjolnirSoundCue builtCue, MjolnirConfig settings, AudioSource donor)
    {
        cue = builtCue;
        config = settings;
        MjolnirSoundProfile profile = MjolnirAudioMath.Profile(cue);
        source = gameObject.AddComponent<AudioSource>();
        MjolnirAudio.CopyRouting(source, donor, profile.MinimumDistance, profile.MaximumDistance);
        source.loop = true;
        // Starts silent at the profile's low pitch, so the first Update calls fade in from zero.
        source.volume = 0f;
        source.pitch = profile.LowPitch;
        currentPitch = profile.LowPitch;
        source.Play();
    }

    internal void SetLevel(float intensity)
    {
        // Clamped to 0..1, so 1.4 becomes 1 and -0.2 becomes 0.
        targetLevel = Mathf.Clamp01(intensity);
        releasing = false;
        enabled = true;
        if (!gameObject.activeSelf)
        {
            gameObject.SetActive(true);
        }
    }

    internal void Release()
    {
        releasing = true;
        enabled = true;
    }

    private void Update()
    {
        MjolnirSoundProfile profile = MjolnirAudioMath.Profile(cue);
        MjolnirSoundLevel desired = MjolnirAudioMath.Level(cue, targetLevel);
        // Pitch still eases toward the cue's level pitch during release; only the volume target
        // drops to zero.
        float target = releasing ? 0f : desired.Volume * MjolnirAudio.ConfiguredScale(config);
        currentVolume = MjolnirAudioMath.Approach(currentVolume, target, profile.FadeSeconds, Time.deltaTime);
        currentPitch = MjolnirAudioMath.Approach(currentPitch, desired.Pitch, profile.FadeSeconds, Time.deltaTime);
        source.volume = Mathf.Clamp(currentVolume, 0f, 1f);
        source.pitch = Mathf.Clamp(currentPitch, 0.3f, 3.0f);

        // The 0.001 threshold ends the fade. The component then stays disabled, with its object
        // still active, until SetLevel or Attach enables it.
        if (releasing && currentVolume <= 0.001f)
        {
            source.volume = 0f;
            source.Stop();
            enabled = false;
            return;
        }

        // Restarts playback if the source has stopped, for example after Release stopped it and
        // SetLevel resumed the loop.
        if (!source.isPlaying)
        {
            source.Play();
        }
    }
}
