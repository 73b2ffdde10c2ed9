// Stand-in for the Unity engine (audio sources and clips, animators), written from the add-on's calls.
// They keep the values and the play state set on them and play nothing.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Audio
{
    /// <summary>
    /// Audio and animation types that only record state: a clip holds a sample buffer, an audio
    /// source derives its playing flag from Time.time since Play and the clip length, and an
    /// animator keeps parameter values keyed by name hash plus a current state hash and start time;
    /// nothing plays or evaluates.
    /// </summary>
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public sealed class AudioClip : Object
    {
        float[] m_data = new float[0];
        public int samples { get; private set; }
        public int channels { get; private set; } = 1;
        public int frequency { get; private set; } = 44100;
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public AudioClip() { SceneObjects.s_assets.Add(this); }
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, m_data = new float[lengthSamples * channels] };
        public bool SetData(float[] data, int offsetSamples)
        {
            int start = offsetSamples * channels, n = Math.Min(data.Length, m_data.Length - start);
            if (n <= 0) return false;
            Array.Copy(data, 0, m_data, start, n);
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        [NonSerialized] bool m_playing;
        [NonSerialized] float m_startedAt;
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float dopplerLevel { get; set; } = 1f;
        public float spread { get; set; }
        public int priority { get; set; } = 128;
        public bool bypassReverbZones { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        /// <summary>Playing from Play until Stop; a clip that does not loop ends after its length.</summary>
        public bool isPlaying => m_playing && (loop || clip == null || Time.time - m_startedAt < clip.length / Mathf.Max(0.01f, Mathf.Abs(pitch)));
        public float time { get => m_playing ? Time.time - m_startedAt : 0f; set => m_startedAt = Time.time - value; }

        public void Play() { m_playing = true; m_startedAt = Time.time; }
        /// <summary>
        /// The delay is ignored and playback starts at once, unlike Unity, which starts after the
        /// delay.
        /// </summary>
        public void Play(ulong delay) => Play();
        public void PlayDelayed(float delay) => Play();
        public void Stop() => m_playing = false;
        /// <summary>
        /// Pause acts as Stop here, so time then reads 0; Unity keeps the position for UnPause.
        /// </summary>
        public void Pause() => m_playing = false;
        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);
        /// <summary>
        /// Empty in this stub, so nothing plays; Unity plays the clip once on this source.
        /// </summary>
        public void PlayOneShot(AudioClip clip, float volumeScale) { }
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position) => PlayClipAtPoint(clip, position, 1f);
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume)
        {
            var go = new GameObject("One shot audio");
            go.transform.position = position;
            var source = go.AddComponent<AudioSource>();
            source.clip = clip; source.volume = volume; source.spatialBlend = 1f;
            source.Play();
            Object.Destroy(go, clip != null ? clip.length : 0f);
        }
    }

    public enum HumanBodyBones
    {
        Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head,
        LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand,
        LeftToes, RightToes, LeftEye, RightEye, Jaw,
        LeftThumbProximal, LeftThumbIntermediate, LeftThumbDistal, LeftIndexProximal, LeftIndexIntermediate, LeftIndexDistal,
        LeftMiddleProximal, LeftMiddleIntermediate, LeftMiddleDistal, LeftRingProximal, LeftRingIntermediate, LeftRingDistal,
        LeftLittleProximal, LeftLittleIntermediate, LeftLittleDistal,
        RightThumbProximal, RightThumbIntermediate, RightThumbDistal, RightIndexProximal, RightIndexIntermediate, RightIndexDistal,
        RightMiddleProximal, RightMiddleIntermediate, RightMiddleDistal, RightRingProximal, RightRingIntermediate, RightRingDistal,
        RightLittleProximal, RightLittleIntermediate, RightLittleDistal, UpperChest, LastBone
    }

    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public class AnimatorControllerParameter
    {
        public string name { get; set; }
        public int nameHash => Animator.StringToHash(name);
        public AnimatorControllerParameterType type { get; set; }
    }

    public struct AnimatorStateInfo
    {
        internal int m_hash;
        internal float m_time;
        public int fullPathHash => m_hash;
        public float normalizedTime => m_time;
        /// <summary>
        /// Fixed values here; Unity reports the current state's real length, speed and looping.
        /// </summary>
        public float length => 1f;
        public float speed => 1f;
        public bool loop => true;
    }

    /// <summary>Keeps parameters and the current state name; humanoid bones are the descendants named after HumanBodyBones.</summary>
    public class Animator : Behaviour
    {
        readonly Dictionary<int, AnimatorControllerParameter> m_params = new Dictionary<int, AnimatorControllerParameter>();
        readonly Dictionary<int, object> m_values = new Dictionary<int, object>();
        [NonSerialized] int m_state;
        [NonSerialized] float m_stateTime;
        public float speed { get; set; } = 1f;
        public bool isHuman => GetBoneTransform(HumanBodyBones.Hips) != null;
        public AnimatorControllerParameter[] parameters => m_params.Values.ToArray();

        public static int StringToHash(string name)
        {
            unchecked
            {
                int h = (int)2166136261;
                foreach (char c in name ?? "") h = (h ^ c) * 16777619;
                return h;
            }
        }

        public Transform GetBoneTransform(HumanBodyBones humanBoneId)
        {
            string boneName = humanBoneId.ToString();
            return transform.SelfAndDescendants().FirstOrDefault(t => t.name == boneName);
        }

        T Get<T>(int id, T fallback) => m_values.TryGetValue(id, out var v) && v is T t ? t : fallback;
        void Set(int id, string name, AnimatorControllerParameterType type, object value)
        {
            if (!m_params.ContainsKey(id)) m_params[id] = new AnimatorControllerParameter { name = name ?? id.ToString(), type = type };
            m_values[id] = value;
        }
        public float GetFloat(string name) => Get(StringToHash(name), 0f);
        public float GetFloat(int id) => Get(id, 0f);
        public void SetFloat(string name, float value) => Set(StringToHash(name), name, AnimatorControllerParameterType.Float, value);
        public void SetFloat(int id, float value) => Set(id, null, AnimatorControllerParameterType.Float, value);
        /// <summary>
        /// Damping is ignored and the value is set at once, unlike Unity, which moves toward it
        /// over dampTime.
        /// </summary>
        public void SetFloat(string name, float value, float dampTime, float deltaTime) => SetFloat(name, value);
        public int GetInteger(string name) => Get(StringToHash(name), 0);
        public int GetInteger(int id) => Get(id, 0);
        public void SetInteger(string name, int value) => Set(StringToHash(name), name, AnimatorControllerParameterType.Int, value);
        public void SetInteger(int id, int value) => Set(id, null, AnimatorControllerParameterType.Int, value);
        public bool GetBool(string name) => Get(StringToHash(name), false);
        public bool GetBool(int id) => Get(id, false);
        public void SetBool(string name, bool value) => Set(StringToHash(name), name, AnimatorControllerParameterType.Bool, value);
        public void SetBool(int id, bool value) => Set(id, null, AnimatorControllerParameterType.Bool, value);
        public void SetTrigger(string name) => Set(StringToHash(name), name, AnimatorControllerParameterType.Trigger, true);
        public void SetTrigger(int id) => Set(id, null, AnimatorControllerParameterType.Trigger, true);
        public void Play(string stateName, int layer = -1, float normalizedTime = 0f) => Play(StringToHash(stateName), layer, normalizedTime);
        public void Play(int stateNameHash, int layer = -1, float normalizedTime = 0f) { m_state = stateNameHash; m_stateTime = Time.time - normalizedTime; }
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => new AnimatorStateInfo { m_hash = m_state, m_time = (Time.time - m_stateTime) * speed };
        public void Rebind() { }
        public void Update(float deltaTime) { }
    }
}
