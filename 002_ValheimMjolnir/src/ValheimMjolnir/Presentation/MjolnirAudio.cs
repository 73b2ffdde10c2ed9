/*
 * Plays the hammer's power sounds by borrowing clips and mixer routing from game prefabs instead
 * of bundling audio of its own. Play checks the config switch and graphics device, the distance to
 * the main camera, a per-cue retrigger interval and the voice caps, then fires a pooled one-shot
 * voice that copies the donor's routing. Each voice times its own end and hands itself back
 * through ReleaseOneShot. Templates are resolved lazily per cue and cached, looping sounds live as
 * children of an anchor and ease toward a target level each frame, and Dispose tears down voices,
 * pool, caches and the template objects this class created.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ValheimMjolnir.Configuration;
using ValheimMjolnir.Core.Gameplay;

namespace ValheimMjolnir.Presentation
{
    internal static class MjolnirAudio
    {
        /// <summary>
        /// Ordered fallback prefab names per cue: Template tries them front to back and keeps the
        /// first that yields a usable clip. A cue absent from this table never gets a template, so
        /// Play and MjolnirLoopingSound.Attach return false or null for it.
        /// </summary>
        private static readonly Dictionary<MjolnirSoundCue, string[]> Donors =
            new Dictionary<MjolnirSoundCue, string[]>
            {
                [MjolnirSoundCue.RecallAcceleration] = new[] { "sfx_wind", "sfx_eikthyr_alerted" },
                [MjolnirSoundCue.CycloneRotation] = new[] { "sfx_eikthyr_alerted", "sfx_wind" },
                [MjolnirSoundCue.BarrageImpact] = new[] { "sfx_weapons_lightning_impact", "sfx_sledge_hit" },
                [MjolnirSoundCue.ThunderClap] = new[] { "sfx_thunder", "sfx_weapons_lightning_impact" },
                [MjolnirSoundCue.StormLine] = new[] { "sfx_weapons_lightning_impact", "sfx_thunder" },
                [MjolnirSoundCue.ChainJump] = new[] { "fx_chainlightning_hit", "sfx_weapons_lightning_impact" },
                [MjolnirSoundCue.FlightCharge] = new[] { "sfx_eikthyr_alerted", "sfx_wind" },
                [MjolnirSoundCue.HeavenfallDescent] = new[] { "sfx_wind", "sfx_eikthyr_alerted" },
                [MjolnirSoundCue.HeavenfallImpact] = new[] { "sfx_thunder", "sfx_weapons_lightning_impact", "fx_dragon_land" },
                [MjolnirSoundCue.GodOfThunderActivation] = new[] { "sfx_weapons_lightning_impact", "sfx_thunder" },
                [MjolnirSoundCue.GodOfThunderAmbience] = new[] { "sfx_thunder", "sfx_eikthyr_attack" },
                [MjolnirSoundCue.StormSummon] = new[] { "sfx_eikthyr_alerted", "sfx_wind" },
                [MjolnirSoundCue.StormAmbience] = new[] { "sfx_thunder", "sfx_eikthyr_attack" },
                [MjolnirSoundCue.GroundSlamImpact] = new[] { "sfx_wind", "sfx_eikthyr_alerted" }
            };

        /// <summary>
        /// Per-cue lookup results, including a cached null once the scene exists but no donor
        /// worked, so a failed lookup is not repeated on every Play.
        /// </summary>
        private static readonly Dictionary<MjolnirSoundCue, AudioSource> Templates =
            new Dictionary<MjolnirSoundCue, AudioSource>();
        /// <summary>
        /// Only these objects are destroyed in Dispose. Donor AudioSources taken straight from
        /// prefabs are referenced but never destroyed here.
        /// </summary>
        private static readonly HashSet<GameObject> OwnedTemplateRoots = new HashSet<GameObject>();
        /// <summary>
        /// Time.time of each cue's last successful Play, read by HasVoice to enforce the profile's
        /// retrigger spacing.
        /// </summary>
        private static readonly Dictionary<MjolnirSoundCue, float> LastPlayed =
            new Dictionary<MjolnirSoundCue, float>();
        /// <summary>
        /// Idle voices kept inactive for reuse. ActiveVoices holds those still sounding and is what
        /// the caps count.
        /// </summary>
        private static readonly Stack<MjolnirOneShotSound> VoicePool = new Stack<MjolnirOneShotSound>();
        private static readonly HashSet<MjolnirOneShotSound> ActiveVoices = new HashSet<MjolnirOneShotSound>();
        /// <summary>
        /// Scratch list reused by PruneDepartedVoices so the set is not modified while it is being
        /// enumerated.
        /// </summary>
        private static readonly List<MjolnirOneShotSound> Departed = new List<MjolnirOneShotSound>();
        /// <summary>
        /// Cap across all cues together. The per-cue cap comes from the profile's Voices.
        /// </summary>
        private const int MaximumConcurrentVoices = 8;
        /// <summary>
        /// Once the pool holds this many, a released voice is destroyed instead of pooled.
        /// </summary>
        private const int MaximumPooledVoices = 12;

        /// <summary>
        /// A Null graphics device turns audio off whatever the config says.
        /// </summary>
        internal static bool Enabled(MjolnirConfig config)
        {
            return SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null
                   && config.EnablePowerAudio.Value;
        }

        /// <summary>
        /// The 0–2 result multiplies the level volume, but one-shot voices clamp the final volume
        /// to 1, so a scale above 1 only lifts quieter levels. For example, level 0.4 × scale 2 =
        /// 0.8, while level 0.7 × 2 = 1.4 is clamped to 1.
        /// </summary>
        internal static float ConfiguredScale(MjolnirConfig config)
        {
            return Mathf.Clamp(config.PowerAudioVolume.Value, 0f, 2f);
        }

        /// <summary>
        /// Returns true only when a voice actually started.
        /// </summary>
        internal static bool Play(
            MjolnirSoundCue cue,
            Vector3 position,
            MjolnirConfig config,
            float intensity = 1f,
            float pitchOverride = 0f)
        {
            if (!Enabled(config))
                return false;

            MjolnirSoundProfile profile = MjolnirAudioMath.Profile(cue);
            Camera listener = Utils.GetMainCamera();
            // With no main camera the audibility test is skipped and the sound is allowed.
            if (listener != null
                && !MjolnirAudioMath.IsAudible(
                    cue,
                    Vector3.Distance(listener.transform.position, position)))
            {
                return false;
            }

            // The template is resolved before the voice caps are checked, so a cue with no donor
            // never consumes retrigger or voice budget.
            AudioSource donor = Template(cue);
            if (donor == null || donor.clip == null)
                return false;
            if (!HasVoice(cue, profile))
                return false;

            MjolnirSoundLevel level = MjolnirAudioMath.Level(cue, intensity);
            MjolnirOneShotSound voice = AcquireVoice();
            voice.transform.position = position;
            // A pitchOverride of zero or below means "use the profile pitch". A positive value is
            // used as given and then clamped to 0.3–3 inside Fire.
            voice.Fire(
                donor,
                level.Volume * ConfiguredScale(config),
                pitchOverride > 0f ? pitchOverride : level.Pitch,
                profile.MinimumDistance,
                profile.MaximumDistance,
                cue);
            // Stamped only on success, so rejected calls do not push the retrigger window forward.
            LastPlayed[cue] = Time.time;
            return true;
        }

        /// <summary>
        /// Both cues are attempted even if the first fails. The result is true when either one
        /// started.
        /// </summary>
        internal static bool PlayHeavenfallLanding(
            Vector3 position,
            MjolnirConfig config,
            float intensity = 1f)
        {
            bool master = Play(MjolnirSoundCue.GodOfThunderActivation, position,
                config, intensity);
            bool familiar = Play(MjolnirSoundCue.HeavenfallImpact, position,
                config, intensity);
            return master || familiar;
        }

        /// <summary>
        /// Pitch comes from the jump index through ChainPitch. Whether the sound played is
        /// discarded.
        /// </summary>
        internal static void PlayChainJump(Vector3 position, MjolnirConfig config, int jumpIndex)
        {
            Play(
                MjolnirSoundCue.ChainJump,
                position,
                config,
                1f,
                MjolnirAudioMath.ChainPitch(jumpIndex));
        }

        /// <summary>
        /// Three gates in order: the retrigger window (only when RetriggerSeconds &gt; 0), the
        /// global cap of 8, then the per-cue count against profile.Voices. For example, with
        /// retrigger 0.2 s and a last play at 10.0, a call at 10.15 gives 0.15 &lt; 0.2 and is
        /// rejected.
        /// </summary>
        private static bool HasVoice(MjolnirSoundCue cue, MjolnirSoundProfile profile)
        {
            if (profile.RetriggerSeconds > 0f
                && LastPlayed.TryGetValue(cue, out float last)
                && Time.time - last < profile.RetriggerSeconds)
            {
                return false;
            }

            // Destroyed voices are pruned before counting so they do not keep holding slots.
            PruneDepartedVoices();
            if (ActiveVoices.Count >= MaximumConcurrentVoices)
                return false;

            int sameCueVoices = 0;
            foreach (MjolnirOneShotSound voice in ActiveVoices)
            {
                if (voice.Cue == cue)
                    sameCueVoices += 1;
            }

            return sameCueVoices < profile.Voices;
        }

        /// <summary>
        /// Unity's overloaded == reports destroyed objects as null. This catches voices destroyed
        /// without passing through ReleaseOneShot.
        /// </summary>
        private static void PruneDepartedVoices()
        {
            Departed.Clear();
            foreach (MjolnirOneShotSound voice in ActiveVoices)
            {
                if (voice == null)
                    Departed.Add(voice);
            }

            for (int index = 0; index < Departed.Count; index += 1)
                ActiveVoices.Remove(Departed[index]);
            Departed.Clear();
        }

        internal static AudioSource Template(MjolnirSoundCue cue)
        {
            if (Templates.TryGetValue(cue, out AudioSource cached))
            {
                // A true null reference is a cached "no donor" result and is returned as is, as is
                // a live source. A destroyed source (a non-null reference that Unity compares
                // equal to null) falls through, is dropped and gets resolved again.
                if (ReferenceEquals(cached, null) || cached != null)
                    return cached;
                Templates.Remove(cue);
            }

            AudioSource source = null;
            if (ZNetScene.instance != null && Donors.TryGetValue(cue, out string[] names))
            {
                // Stops at the first name that produced a source.
                for (int index = 0; index < names.Length && source == null; index += 1)
                {
                    GameObject prefab = ZNetScene.instance.GetPrefab(names[index]);
                    AudioSource candidate = prefab != null
                        ? prefab.GetComponentInChildren<AudioSource>(includeInactive: true)
                        : null;
                    if (candidate == null)
                        continue;

                    // A donor that carries its own clip is used directly, without copying.
                    if (candidate.clip != null)
                    {
                        source = candidate;
                        continue;
                    }

                    // Otherwise the clip is taken from the prefab's ZSFX list and wrapped in a
                    // new, owned AudioSource that keeps the donor's routing.
                    AudioClip clip = FirstUsableClip(prefab.GetComponentInChildren<ZSFX>(true));
                    if (clip != null)
                        source = CreateOwnedTemplate(cue, candidate, clip);
                }
            }

            // Nothing is cached before ZNetScene exists, so early calls can retry once the world
            // is loaded.
            if (source != null || ZNetScene.instance != null)
                Templates[cue] = source;
            return source;
        }

        /// <summary>
        /// Returns the first non-null clip in array order, or null when the component or its array
        /// is missing.
        /// </summary>
        private static AudioClip FirstUsableClip(ZSFX zSfx)
        {
            if (zSfx == null || zSfx.m_audioClips == null)
                return null;
            for (int index = 0; index < zSfx.m_audioClips.Length; index += 1)
            {
                AudioClip clip = zSfx.m_audioClips[index];
                if (clip != null)
                    return clip;
            }
            return null;
        }

        /// <summary>
        /// Builds a hidden, scene-persistent AudioSource that only holds settings. It is disabled
        /// and never plays; voices copy from it.
        /// </summary>
        private static AudioSource CreateOwnedTemplate(
            MjolnirSoundCue cue,
            AudioSource donor,
            AudioClip clip)
        {
            GameObject root = new GameObject($"Jalledex_Mjolnir_AudioTemplate_{cue}")
            {
                hideFlags = HideFlags.HideAndDontSave
            };
            UnityEngine.Object.DontDestroyOnLoad(root);
            AudioSource source = root.AddComponent<AudioSource>();
            // CopyRouting copies the donor's clip, which is null on this path, so the ZSFX clip
            // has to be assigned afterwards.
            CopyRouting(source, donor, donor.minDistance, donor.maxDistance);
            source.clip = clip;
            source.playOnAwake = false;
            source.enabled = false;
            OwnedTemplateRoots.Add(root);
            return source;
        }

        /// <summary>
        /// Pops until it finds a live pooled voice, discarding destroyed ones along the way, and
        /// builds a fresh voice when the pool runs dry.
        /// </summary>
        private static MjolnirOneShotSound AcquireVoice()
        {
            while (VoicePool.Count > 0)
            {
                MjolnirOneShotSound pooled = VoicePool.Pop();
                if (pooled != null)
                {
                    pooled.gameObject.SetActive(true);
                    ActiveVoices.Add(pooled);
                    return pooled;
                }
            }

            MjolnirOneShotSound created = new GameObject("Jalledex_Mjolnir_Voice")
                .AddComponent<MjolnirOneShotSound>();
            created.Build();
            ActiveVoices.Add(created);
            return created;
        }

        /// <summary>
        /// Called by a voice when its time is up. It leaves the active set first, so caps free up
        /// even when the voice is destroyed rather than pooled.
        /// </summary>
        internal static void ReleaseOneShot(MjolnirOneShotSound voice)
        {
            if (voice == null)
                return;
            ActiveVoices.Remove(voice);
            if (VoicePool.Count >= MaximumPooledVoices)
            {
                UnityEngine.Object.Destroy(voice.gameObject);
                return;
            }
            voice.gameObject.SetActive(false);
            VoicePool.Push(voice);
        }

        /// <summary>
        /// After this, the next Template call resolves donors again, and retrigger history starts
        /// empty.
        /// </summary>
        internal static void Dispose()
        {
            foreach (MjolnirOneShotSound voice in ActiveVoices)
            {
                if (voice != null)
                    UnityEngine.Object.Destroy(voice.gameObject);
            }
            ActiveVoices.Clear();
            while (VoicePool.Count > 0)
            {
                MjolnirOneShotSound pooled = VoicePool.Pop();
                if (pooled != null)
                    UnityEngine.Object.Destroy(pooled.gameObject);
            }
            Departed.Clear();
            Templates.Clear();
            LastPlayed.Clear();
            foreach (GameObject root in OwnedTemplateRoots)
            {
                if (root != null)
                    UnityEngine.Object.Destroy(root);
            }
            OwnedTemplateRoots.Clear();
        }

        /// <summary>
        /// Shared by one-shot and looping voices. A spatialBlend of 0 becomes fully 3D, a Custom
        /// rolloff becomes Linear because the curve is not copied, and Doppler is turned off.
        /// Distances are floored: for example, min 0.2 and max 0.8 become min 0.5 and max 1.5.
        /// </summary>
        internal static void CopyRouting(
            AudioSource source,
            AudioSource donor,
            float minimumDistance,
            float maximumDistance)
        {
            source.clip = donor.clip;
            source.outputAudioMixerGroup = donor.outputAudioMixerGroup;
            source.spatialBlend = donor.spatialBlend > 0f ? donor.spatialBlend : 1f;
            source.rolloffMode = donor.rolloffMode == AudioRolloffMode.Custom
                ? AudioRolloffMode.Linear
                : donor.rolloffMode;
            source.dopplerLevel = 0f;
            source.bypassReverbZones = donor.bypassReverbZones;
            source.minDistance = Mathf.Max(0.5f, minimumDistance);
            source.maxDistance = Mathf.Max(source.minDistance + 1f, maximumDistance);
            source.playOnAwake = false;
        }
    }

    /// <summary>
    /// One pooled voice: Build runs once per object, Fire runs on each use, and Update stays idle
    /// until the computed expiry.
    /// </summary>
    internal sealed class MjolnirOneShotSound : MonoBehaviour
    {
        private AudioSource source;
        private float expires;
        private MjolnirSoundCue cue;

        internal MjolnirSoundCue Cue { get { return cue; } }

        internal void Build()
        {
            source = gameObject.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.loop = false;
            // Keeps Update off until Fire arms the voice.
            enabled = false;
        }

        internal void Fire(
            AudioSource donor,
            float volume,
            float pitch,
            float minimumDistance,
            float maximumDistance,
            MjolnirSoundCue firedCue)
        {
            cue = firedCue;
            MjolnirAudio.CopyRouting(source, donor, minimumDistance, maximumDistance);
            source.volume = Mathf.Clamp(volume, 0f, 1f);
            source.pitch = Mathf.Clamp(pitch, 0.3f, 3f);
            source.time = 0f;
            source.Play();
            float length = source.clip != null ? source.clip.length : 0.5f;
            // Lifetime is the clip length shortened by pitch, plus a 0.1 s margin. For example, a
            // 2 s clip at pitch 1.6 lasts 2 / 1.6 + 0.1 = 1.35 s. A missing clip is assumed to
            // last 0.5 s.
            expires = Time.time + length / Mathf.Max(0.3f, source.pitch) + 0.1f;
            enabled = true;
        }

        /// <summary>
        /// At expiry the voice disables itself, stops, and goes back to the pool or is destroyed.
        /// </summary>
        private void Update()
        {
            if (Time.time < expires)
                return;

            enabled = false;
            source.Stop();
            MjolnirAudio.ReleaseOneShot(this);
        }
    }

    /// <summary>
    /// A looping cue parented under an anchor. Volume and pitch are eased each frame toward the
    /// level set by SetLevel, and Release fades to silence before stopping.
    /// </summary>
    internal sealed class MjolnirLoopingSound : MonoBehaviour
    {
        private AudioSource source;
        private MjolnirConfig config;
        private MjolnirSoundCue cue;
        private float targetLevel;
        private float currentVolume;
        private float currentPitch = 1f;
        private bool releasing;

        /// <summary>
        /// Returns null when audio is off or the cue has no donor. Otherwise it reuses any existing
        /// loop of the same cue under the anchor, including inactive ones, re-enabling it and
        /// cancelling a pending release, before creating a new child at the anchor's origin.
        /// </summary>
        internal static MjolnirLoopingSound Attach(
            MjolnirSoundCue cue,
            Transform anchor,
            MjolnirConfig settings)
        {
            if (anchor == null || !MjolnirAudio.Enabled(settings))
                return null;
            AudioSource donor = MjolnirAudio.Template(cue);
            if (donor == null || donor.clip == null)
                return null;

            MjolnirLoopingSound[] descendants = anchor.GetComponentsInChildren<MjolnirLoopingSound>(true);
            foreach (MjolnirLoopingSound existing in descendants)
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

            GameObject go = new GameObject($"Jalledex_Mjolnir_Loop_{cue}");
            go.transform.SetParent(anchor, false);
            go.transform.localPosition = Vector3.zero;
            MjolnirLoopingSound created = go.AddComponent<MjolnirLoopingSound>();
            created.Build(cue, settings, donor);
            return created;
        }

        /// <summary>
        /// Starts playing at volume 0 and the profile's low pitch, so the first frames fade in
        /// rather than pop.
        /// </summary>
        private void Build(MjolnirSoundCue builtCue, MjolnirConfig settings, AudioSource donor)
        {
            cue = builtCue;
            config = settings;
            MjolnirSoundProfile profile = MjolnirAudioMath.Profile(cue);
            source = gameObject.AddComponent<AudioSource>();
            MjolnirAudio.CopyRouting(source, donor, profile.MinimumDistance, profile.MaximumDistance);
            source.loop = true;
            source.volume = 0f;
            source.pitch = profile.LowPitch;
            currentPitch = profile.LowPitch;
            source.Play();
        }

        /// <summary>
        /// Intensity is clamped to 0–1. Calling this also cancels a release and reactivates a
        /// deactivated object.
        /// </summary>
        internal void SetLevel(float intensity)
        {
            targetLevel = Mathf.Clamp01(intensity);
            releasing = false;
            enabled = true;
            if (!gameObject.activeSelf)
                gameObject.SetActive(true);
        }

        internal void Release()
        {
            releasing = true;
            enabled = true;
        }

        /// <summary>
        /// Both values approach their targets over the profile's FadeSeconds. While releasing, the
        /// target volume is 0, and once it falls to 0.001 or below the source stops and Update
        /// switches off.
        /// </summary>
        private void Update()
        {
            MjolnirSoundProfile profile = MjolnirAudioMath.Profile(cue);
            MjolnirSoundLevel level = MjolnirAudioMath.Level(cue, targetLevel);
            float configuredVolume = MjolnirAudio.ConfiguredScale(config);
            float target = releasing ? 0f : level.Volume * configuredVolume;
            currentVolume = MjolnirAudioMath.Approach(
                currentVolume, target, profile.FadeSeconds, Time.deltaTime);
            currentPitch = MjolnirAudioMath.Approach(
                currentPitch, level.Pitch, profile.FadeSeconds, Time.deltaTime);
            source.volume = Mathf.Clamp(currentVolume, 0f, 1f);
            source.pitch = Mathf.Clamp(currentPitch, 0.3f, 3f);

            if (releasing && currentVolume <= 0.001f)
            {
                source.volume = 0f;
                source.Stop();
                enabled = false;
                return;
            }
            // Restarts a source that was stopped, for example a loop that was released and then
            // revived by SetLevel.
            if (!source.isPlaying)
                source.Play();
        }
    }
}
