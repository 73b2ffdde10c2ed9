/*
 * Synthesizes every power sound at runtime as 24 kHz mono clips and caches them in static fields,
 * so each clip is built once on first use. The local spin loop is driven each frame by SpinTick
 * and torn down by StopSpin. The flight wind loop is made by CreateWind and driven by WindUpdate.
 * Both loops send their level through StormMultiplayerVisual.Send at most every 0.12 s, and
 * receiving clients feed it to RemoteLoop. RemoteLoopWatch must run periodically there to drop
 * remote loops that have gone stale.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ValheimMjolnir.Configuration;

/// <summary>
/// 雷神之力的自制音效。旋转呼啸、飞行风声、就绪电击声以及 Bifrost 的
/// 蓄力/雷鸣均在运行时合成；风声优先使用游戏自带的 sfx_wind。
///
/// 本地循环音效的强度定期通过 StormMultiplayerVisual 发送，其他客户端
/// 在对应玩家身上播放远程循环，长时间未更新时自动移除。
/// </summary>
internal static class StormMotionAudio {
    static AudioClip spinClip, windFallback, readyTone, bifrostCharge, bifrostBurst;
    /// <summary>
    /// Latch so the ready snap plays once per full charge. SpinTick re-arms it below 0.95 charge,
    /// and StopSpin also clears it.
    /// </summary>
    static bool readyPlayed;
    static AudioSource spin;
    static Player spinOwner;
    /// <summary>
    /// Unscaled times before which no further spin or wind network update is sent.
    /// </summary>
    static float nextSpinNet, nextWindNet;
    /// <summary>
    /// Builds 4 s of audio (96000 samples). The fixed seeds make every call, on every client,
    /// produce the same clip.
    /// </summary>
    static AudioClip MakeAirLoop(bool rotating) {
        int n = 24000 * 4;
        float[] raw = new float[n];
        var r = new System.Random(rotating ? 3217 : 7011);
        for (int i = 0; i < n; i++) raw[i] = (float)(r.NextDouble() * 2 - 1);

        // This pass runs both filters over the whole buffer once and discards the output, so the
        // real pass starts from the end state and the loop seam has no jump.
        float l1 = 0f, l2 = 0f;
        for (int i = 0; i < n; i++) {
            l1 += (raw[i] - l1) * 0.18f;
            l2 += (raw[i] - l2) * 0.018f;
        }
        float[] data = new float[n];
        for (int i = 0; i < n; i++) {
            l1 += (raw[i] - l1) * 0.18f;
            l2 += (raw[i] - l2) * 0.018f;
            // 高通提高风声/疾风；旋转音色在每圈内固定重复。
            float filtered = (l1 - l2) * 1.5f + l2 * 0.9f;
            float time = i / 24000f;
            // Rotating: 4 pulses per second, 16 across the clip, cubed to sharpen and ranging 0.12
            // to 1. Wind: a 0.5 Hz swell between 0.5 and 1. Both complete whole cycles in 4 s, so
            // the loop point stays continuous.
            float envelope = rotating
                ? 0.12f + 0.88f * Mathf.Pow(0.5f + 0.5f * Mathf.Sin(time * 4f * Mathf.PI * 2f), 3f)
                : 0.75f + 0.25f * Mathf.Sin(time * 0.5f * Mathf.PI * 2f);
            data[i] = Mathf.Clamp(filtered * envelope, -0.95f, 0.95f);
        }
        var clip = AudioClip.Create(rotating ? "Stormcaller rotating whoosh" : "Stormcaller wind", n, 1, 24000, false);
        clip.SetData(data, 0);
        return clip;
    }
    /// <summary>
    /// Reuses an existing child named name, so repeated calls never stack sources. Returns null
    /// without a parent or clip, and starts silent so the caller sets the volume. The donor only
    /// supplies the mixer group.
    /// </summary>
    static AudioSource Loop(Transform parent, string name, AudioClip clip, AudioSource donor = null) {
        if (parent == null || clip == null) return null;
        var old = parent.Find(name);
        var go = old != null ? old.gameObject : new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = Vector3.zero;
        go.SetActive(true);
        var src = go.GetComponent<AudioSource>() ?? go.AddComponent<AudioSource>();
        src.playOnAwake = false;
        src.loop = true;
        src.clip = clip;
        src.spatialBlend = 0.15f;
        src.dopplerLevel = 0f;
        src.minDistance = 3f;
        src.maxDistance = 25f;
        src.volume = 0f;
        if (donor != null) src.outputAudioMixerGroup = donor.outputAudioMixerGroup;
        if (!src.isPlaying) src.Play();
        return src;
    }
    /// <summary>
    /// Gives 0 when the config is missing or audio is disabled, otherwise the setting clamped to
    /// 0..2.
    /// </summary>
    static float Volume(MjolnirConfig c) {
        return c == null || !c.EnablePowerAudio.Value ? 0f : Mathf.Clamp(c.PowerAudioVolume.Value, 0f, 2f);
    }
    internal static void SpinTick(Player p, MjolnirConfig c, float charge) {
        // Only the living local player with an item in the right hand gets the spin loop. Any
        // other case stops it.
        if (p == null || p != Player.m_localPlayer || p.IsDead() || p.RightItem == null || Volume(c) <= 0f) { StopSpin(); return; }
        // A new owner or a lost source rebuilds the loop.
        if (spin == null || spinOwner != p) {
            StopSpin();
            spinOwner = p;
            if (spinClip == null) spinClip = MakeAirLoop(true);
            spin = Loop(p.transform, "StormSpinWhoosh", spinClip);
        }
        if (spin == null) return;
        float q = Mathf.Clamp01(charge);
        // Other clients cannot hear this local loop; mirror its charge to them periodically.
        if (Time.unscaledTime >= nextSpinNet) {
            nextSpinNet = Time.unscaledTime + .12f;
            StormMultiplayerVisual.Send(StormMultiplayerVisual.Type.Spin, p.transform.position, new Vector3(q, 0f, 0f));
        }
        // Charge 0 gives pitch 0.5 and volume 0.19×0.5 = 0.095 (at volume setting 1). Charge 1
        // gives pitch 2.5 and volume 0.36.
        spin.pitch = Mathf.Lerp(.5f, 2.5f, q);
        spin.volume = Mathf.Clamp01(Mathf.Lerp(.19f, .72f, q) * Volume(c) * .5f);
        // The gap between 0.999 and 0.95 stops jitter near full charge from retriggering the snap.
        if (q >= .999f && !readyPlayed) {
            readyPlayed = true;
            if (readyTone == null) readyTone = Tone(false, true);
            PlayLocal(readyTone, p.transform.position, Mathf.Clamp01(.6f * Volume(c)), .15f);
        }
        if (q < .95f) readyPlayed = false;
    }
    /// <summary>
    /// Only deactivates the child; Loop later finds and reactivates it by name.
    /// </summary>
    internal static void StopSpin() {
        if (spin != null) {
            spin.Stop();
            spin.gameObject.SetActive(false);
        }
        spin = null;
        spinOwner = null;
        readyPlayed = false;
    }
    /// <summary>
    /// Ready takes precedence over charge. Durations are 0.24 s (ready), 5 s (charge) and 2.8 s
    /// (thunder).
    /// </summary>
    static AudioClip Tone(bool charge, bool ready) {
        float duration = ready ? .24f : charge ? 5f : 2.8f;
        int n = (int)(24000 * duration);
        float[] data = new float[n];
        var r = new System.Random(ready ? 405 : charge ? 406 : 407);
        float slow = 0f, mid = 0f, fast = 0f;
        for (int i = 0; i < n; i++) {
            float t = i / 24000f, x = t / duration;
            float noise = (float)(r.NextDouble() * 2 - 1);
            // Three one-pole lowpasses at different rates. sharp = noise − fast is the
            // high-frequency crackle.
            slow += (noise - slow) * .012f; mid += (noise - mid) * .065f; fast += (noise - fast) * .38f;
            float sharp = noise - fast, value;
            if (ready) {
                // Two decaying bursts, the second 52 ms in, plus a fading 1450 Hz ping.
                float snap = Mathf.Exp(-t * 48f), second = t > .052f ? Mathf.Exp(-(t - .052f) * 72f) : 0f;
                value = (sharp * .85f + (fast - mid) * .5f) * (snap + .4f * second)
                    + .14f * Mathf.Sin(t * 2f * Mathf.PI * 1450f) * Mathf.Exp(-t * 38f);
            } else if (charge) {
                // Ramps in over the first 1/3 s, grows from 0.28 to 1 across the clip, and fades
                // out over the last 1/8 s.
                float build = Mathf.Min(1f, t * 3f) * (.28f + .72f * x) * Mathf.Min(1f, (duration - t) * 8f);
                // A sine whose rate rises with t, raised to the 8th power, gives short surges
                // between 0.52 and 1.
                float cadence = .52f + .48f * Mathf.Pow(Mathf.Abs(Mathf.Sin(2f * Mathf.PI * (1.8f * t + .22f * t * t))), 8f);
                value = (slow * 3f + (mid - slow) * 1.5f + (fast - mid) * .3f * cadence
                    + sharp * .12f * cadence) * build;
            } else {
                float thump = Mathf.Exp(-t * 24f);
                // The rumble starts 0.16 s after the initial thump.
                float rumble = t > .16f ? Mathf.Exp(-(t - .16f) * 13f) : 0f;
                float envelope = Mathf.Min(1f, t * 27f) * Mathf.Exp(-t * 1.75f) * (.77f + .23f * Mathf.Sin(t * 19f));
                value = (sharp * .74f + (fast - mid) * .7f) * (thump + .38f * rumble)
                    + (slow * 4.2f + (mid - slow) * 1.9f) * envelope;
            }
            // Fades the first 12 and last 48 samples to avoid clicks, then clamps to ±0.92.
            data[i] = Mathf.Clamp(value * Mathf.Min(1f, i / 12f) * Mathf.Min(1f, (n - i) / 48f), -.92f, .92f);
        }
        var clip = AudioClip.Create(ready ? "Stormcaller electrical snap" : charge ? "Bifrost storm gathering" : "Bifrost thunderclap", n, 1, 24000, false);
        clip.SetData(data, 0);
        return clip;
    }
    /// <summary>
    /// Plays one clip on a throwaway object that is destroyed 0.2 s after the clip ends.
    /// </summary>
    static void PlayLocal(AudioClip clip, Vector3 pos, float volume, float spatial) {
        if (clip == null || volume <= 0f) return;
        var go = new GameObject("Stormcaller local one-shot sound") { transform = { position = pos } };
        var src = go.AddComponent<AudioSource>();
        src.playOnAwake = false;
        src.loop = false;
        src.clip = clip;
        src.volume = volume;
        src.pitch = 1f;
        src.dopplerLevel = 0f;
        src.spatialBlend = spatial;
        src.minDistance = 4f;
        src.maxDistance = 45f;
        src.Play();
        UnityEngine.Object.Destroy(go, clip.length + .2f);
    }
    /// <summary>
    /// A null config still plays at factor 1; only an existing config with audio disabled mutes it.
    /// Charge plays at 0.65 and burst at 0.95 of that factor.
    /// </summary>
    internal static void Bifrost(Vector3 pos, bool charge) {
        var c = StormSpecialFeedback.Config;
        if (c != null && !c.EnablePowerAudio.Value) return;
        var clip = charge ? (bifrostCharge ?? (bifrostCharge = Tone(true, false))) : (bifrostBurst ?? (bifrostBurst = Tone(false, false)));
        PlayLocal(clip, pos, Mathf.Clamp01((charge ? .65f : .95f) * (c != null ? Volume(c) : 1f)), .7f);
    }
    /// <summary>
    /// Clip order: the sfx_wind prefab's AudioSource clip, then its first non-null ZSFX clip, then
    /// the synthesized wind. The prefab's source also supplies the mixer group.
    /// </summary>
    internal static AudioSource CreateWind(Player p, MjolnirConfig c) {
        if (p == null) return null;
        var sfx = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("sfx_wind") : null;
        var donor = sfx != null ? sfx.GetComponentInChildren<AudioSource>(true) : null;
        var clip = donor != null ? donor.clip : null;
        // Without a clip on the AudioSource, fall back to the first clip of the prefab's ZSFX.
        if (clip == null && sfx != null) {
            var zsfx = sfx.GetComponentInChildren<ZSFX>(true);
            if (zsfx != null && zsfx.m_audioClips != null) {
                clip = zsfx.m_audioClips.FirstOrDefault(x => x != null);
            }
        }
        if (clip == null) {
            if (windFallback == null) windFallback = MakeAirLoop(false);
            clip = windFallback;
        }
        return Loop(p.transform, "StormFlightWind", clip, donor);
    }
    // Other real clients hear whether their clone is spinning or flying.
    static void RemoveRemoteLoop(RemoteLoopState st) {
        if (st.source != null) {
            st.source.Stop();
            UnityEngine.Object.Destroy(st.source.gameObject);
        }
    }
    static void WatchLoops(Dictionary<long, RemoteLoopState> map) {
        // Keys are copied to an array so entries can be removed during the loop.
        foreach (long id in map.Keys.ToArray()) {
            RemoteLoopState st = map[id];
            // Senders refresh every 0.12 s, so 0.45 s without an update means roughly three missed
            // messages.
            if (st.owner == null || st.source == null || Time.unscaledTime - st.seen > .45f) {
                RemoveRemoteLoop(st);
                map.Remove(id);
            }
        }
    }
    internal static void RemoteLoopWatch() {
        WatchLoops(remoteSpin);
        WatchLoops(remoteWind);
    }
    /// <summary>
    /// Keyed by the id passed to RemoteLoop, with one map for spin and one for wind.
    /// </summary>
    static readonly Dictionary<long, RemoteLoopState> remoteSpin = new Dictionary<long, RemoteLoopState>();
    static readonly Dictionary<long, RemoteLoopState> remoteWind = new Dictionary<long, RemoteLoopState>();
    sealed class RemoteLoopState {
        internal AudioSource source;
        internal Player owner;
        internal float seen;
    }

    /// <summary>
    /// Never plays for the local player, whose own loops already sound. A missing entry, a
    /// destroyed source or a changed owner rebuilds the loop.
    /// </summary>
    internal static void RemoteLoop(long id, Player p, bool rotating, float q, MjolnirConfig c) {
        if (p == null || p == Player.m_localPlayer || Volume(c) <= 0f) return;
        var map = rotating ? remoteSpin : remoteWind;
        RemoteLoopState st;
        if (!map.TryGetValue(id, out st) || st.source == null || st.owner != p) {
            if (st != null) RemoveRemoteLoop(st);
            AudioSource src;
            if (rotating) {
                if (spinClip == null) spinClip = MakeAirLoop(true);
                src = Loop(p.transform, "FITRemoteSpinWhoosh", spinClip);
            } else {
                src = CreateWind(p, c);
            }
            if (src == null) return;
            // Fully 3D with a wider range, so other players' loops fade with distance.
            src.spatialBlend = 1f; src.minDistance = 4f; src.maxDistance = 45f;
            st = new RemoteLoopState { source = src, owner = p };
            map[id] = st;
        }
        st.seen = Time.unscaledTime;
        q = Mathf.Clamp01(q);
        // Uses the same curves as SpinTick and WindUpdate, but the wind volume jumps straight to
        // target without easing.
        st.source.pitch = rotating ? Mathf.Lerp(.5f, 2.5f, q) : Mathf.Lerp(.7f, 1.25f, q);
        st.source.volume = rotating
            ? Mathf.Clamp01(Mathf.Lerp(.19f, .72f, q) * Volume(c) * .5f)
            : Mathf.Clamp01(Mathf.Lerp(0f, .72f, Mathf.Pow(q, .85f)) * Volume(c));
    }
    /// <summary>
    /// Wind volume eases toward its target at 2.4 per second, so 0 to 0.72 takes 0.3 s. Speed 0.5
    /// gives 0.5^0.85 ≈ 0.555, times 0.72 ≈ 0.40 at volume 1.
    /// </summary>
    internal static void WindUpdate(AudioSource a, float speed, MjolnirConfig c) {
        if (a == null) return;
        float q = Mathf.Clamp01(speed);
        if (Time.unscaledTime >= nextWindNet) {
            nextWindNet = Time.unscaledTime + .12f;
            StormMultiplayerVisual.Send(StormMultiplayerVisual.Type.Wind, a.transform.position, new Vector3(q, 0f, 0f));
        }
        float target = Mathf.Clamp01(Mathf.Lerp(0f, .72f, Mathf.Pow(q, .85f)) * Volume(c));
        a.volume = Mathf.MoveTowards(a.volume, target, Time.deltaTime * 2.4f);
        a.pitch = Mathf.Lerp(.7f, 1.25f, q);
    }
}
