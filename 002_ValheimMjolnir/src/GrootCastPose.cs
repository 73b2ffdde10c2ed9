/*
 * Drives a timed right-arm throwing pose for the local player who holds the staff, fires the root
 * projectile at the release moment, and supplies the shot's sounds, splinters and trail, an armor
 * hook, a HUD label and a vertex-coloured protective sphere. GrootCastPose.Begin attaches or
 * reuses a component on the player. Each LateUpdate then undoes last frame's bone offsets, blends
 * new ones over the animated pose, and at ReleaseAt raycasts from the eye to pick a direction for
 * GrootPowers.Launch. GrootShotFeedback synthesizes each wood clip once, caches it, and spawns
 * short-lived audio and GrootSplinter objects for every shot. Both Harmony patches find their
 * targets by reflection, and Prepare switches them off when those members are absent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ValheimMjolnir.Configuration;
using ValheimMjolnir.Gameplay.Abilities;
using Object = UnityEngine.Object;

/// <summary>
/// Execution order 400 runs this LateUpdate after scripts with a lower order, so the offsets land
/// on bones those scripts have already posed this frame.
/// </summary>
[DefaultExecutionOrder(400)]
internal sealed class GrootCastPose : MonoBehaviour
{
    private Player owner;
    private ItemDrop.ItemData staff;
    private Animator animator;
    private Transform upper;
    private Transform lower;
    private Transform hand;
    private Transform visual;
    private MeshFilter mesh;
    /// <summary>
    /// Time.time at Begin. Every phase in LateUpdate is measured from this value.
    /// </summary>
    private float start;
    /// <summary>
    /// Set by Begin. It is cleared when the pose ends, is cancelled or Launch fails. While it is
    /// set, Begin refuses to start again.
    /// </summary>
    private bool active;
    /// <summary>
    /// Holds Launch's result. Before it is set the arm pulls back; after it the arm swings through
    /// the release.
    /// </summary>
    private bool fired;
    /// <summary>
    /// Seconds after start at which the projectile fires and the pull-back blend has fully risen.
    /// </summary>
    private const float ReleaseAt = .26f;
    /// <summary>
    /// The pose ends at this time, but only once the shot has fired.
    /// </summary>
    private const float EndAt = .78f;

    /// <summary>
    /// Returns false for a null player and for a player without this component.
    /// </summary>
    internal static bool Active(Player p)
    {
        GrootCastPose pose = p == null ? null : p.GetComponent<GrootCastPose>();
        return pose != null && pose.active;
    }

    /// <summary>
    /// p must be non-null. The component stays on the player across casts. Returns false while a
    /// cast is running, so a repeated press never resets the timing; otherwise it resets the phase
    /// state and looks up the bones.
    /// </summary>
    internal static bool Begin(Player p, ItemDrop.ItemData item)
    {
        GrootCastPose pose = p.GetComponent<GrootCastPose>();
        if (pose == null)
        {
            pose = p.gameObject.AddComponent<GrootCastPose>();
        }

        if (pose.active)
        {
            return false;
        }

        pose.owner = p;
        pose.staff = item;
        pose.start = Time.time;
        pose.fired = false;
        pose.active = true;
        pose.Resolve();
        return true;
    }

    /// <summary>
    /// Clears every cached transform first so stale ones never survive. It then takes the first
    /// active humanoid Animator and finds the staff visual by exact child name under the right-hand
    /// attach point. The mesh is later used to place the muzzle.
    /// </summary>
    private void Resolve()
    {
        animator = owner.GetComponentsInChildren<Animator>(false).FirstOrDefault(a => a.isHuman);
        upper = lower = hand = null;
        visual = null;
        mesh = null;
        if (animator == null)
        {
            return;
        }

        upper = animator.GetBoneTransform(HumanBodyBones.RightUpperArm);
        lower = animator.GetBoneTransform(HumanBodyBones.RightLowerArm);
        hand = animator.GetBoneTransform(HumanBodyBones.RightHand);
        VisEquipment vis = owner.GetComponent<VisEquipment>();
        Transform right = vis == null ? null : vis.m_rightHand;
        if (right != null)
        {
            visual = right.GetComponentsInChildren<Transform>(false)
                .FirstOrDefault(t => t.name == "Root Staff supplied roots");
            if (visual != null)
            {
                mesh = visual.GetComponent<MeshFilter>();
            }
        }
    }

    // Native pose systems run before LateUpdate. Restoring here prevents accumulation across frames.
    private struct Offset
    {
        internal Transform Bone;
        internal Quaternion Base;
        internal Quaternion Applied;
    }

    private readonly List<Offset> offsets = new List<Offset>(3);

    /// <summary>
    /// Resets a bone only if its local rotation still matches the value applied last frame within
    /// 0.05 degrees. If animation has already rewritten the bone, it is left alone. Clearing the
    /// list ensures each offset is undone once.
    /// </summary>
    private void Restore()
    {
        foreach (Offset o in offsets)
        {
            if (o.Bone != null && Quaternion.Angle(o.Bone.localRotation, o.Applied) < .05f)
            {
                o.Bone.localRotation = o.Base;
            }
        }

        offsets.Clear();
    }

    /// <summary>
    /// Slerps in world space by w, so w=0 leaves the bone unchanged and w=1 reaches the target. It
    /// records the local rotation before and after so Restore can undo exactly this step.
    /// </summary>
    private void Rotate(Transform bone, Quaternion target, float w)
    {
        if (bone == null)
        {
            return;
        }

        Quaternion local = bone.localRotation;
        bone.rotation = Quaternion.Slerp(bone.rotation, target, w);
        offsets.Add(new Offset { Bone = bone, Base = local, Applied = bone.localRotation });
    }

    /// <summary>
    /// Turns the bone so the vector toward its child joint points along aim. It skips near-zero
    /// vectors, where FromToRotation has no meaningful axis.
    /// </summary>
    private void AimBone(Transform bone, Transform tip, Vector3 aim, float w)
    {
        if (bone == null || tip == null)
        {
            return;
        }

        Vector3 current = tip.position - bone.position;
        if (current.sqrMagnitude > .00001f && aim.sqrMagnitude > .00001f)
        {
            Rotate(bone,
                Quaternion.FromToRotation(current.normalized, aim.normalized) * bone.rotation, w);
        }
    }

    private void LateUpdate()
    {
        // Runs before the active check, so the previous frame's offsets are undone even on the
        // frame the pose stops.
        Restore();
        if (!active)
        {
            return;
        }

        // Cancels for a non-local owner, a swapped right-hand item, death, or when
        // CanContinueThrow returns false. The Restore above has already returned the bones.
        if (owner == null || owner != Player.m_localPlayer || owner.GetRightItem() != staff ||
            owner.IsDead() || !MjolnirAbilityCommon.CanContinueThrow(owner))
        {
            active = false;
            return;
        }

        float t = Time.time - start;
        if (t >= EndAt && fired)
        {
            active = false;
            return; // restored to native pose
        }

        // A part that was missing at Begin is looked up again each frame until it is found.
        if (upper == null || lower == null || hand == null || visual == null)
        {
            Resolve();
        }

        Vector3 aim = owner.GetLookDir().normalized;
        // Normalizing a zero look direction yields zero, so the player's facing is used instead.
        if (aim.sqrMagnitude < .01f)
        {
            aim = owner.transform.forward;
        }

        // After firing, this rises from 0 at t=.26 to 1 at t=.41 and falls back to 0 at t=.56,
        // giving a single swing.
        float release = fired
            ? Mathf.Sin(Mathf.PI * Mathf.Clamp01((t - ReleaseAt) / .3f))
            : 0f;
        // Before firing, this peaks at t=.13 and returns to 0 exactly at ReleaseAt, so the
        // pull-back is finished when the shot leaves.
        float pull = !fired
            ? Mathf.Sin(Mathf.PI * Mathf.Clamp01(t / ReleaseAt))
            : 0f;
        // Eases in to 1 over the first .26 s, holds at 1 until .42 (the clamp keeps the argument
        // at 0), then fades to 0 at .78, which equals EndAt. For example, at t=.6 the argument is
        // .5 and the weight is .5.
        float weight = t < ReleaseAt
            ? Mathf.SmoothStep(0, 1, t / ReleaseAt)
            : 1 - Mathf.SmoothStep(0, 1, Mathf.Clamp01((t - .42f) / .36f));

        // The upper arm bends toward a point pushed outward and down, and the forearm toward a
        // point pushed inward and up. release raises the forearm strongly, and the hand turns the
        // staff's up axis along the slightly lifted aim.
        if (upper != null && lower != null && hand != null)
        {
            Vector3 side = owner.transform.right;
            AimBone(upper, lower, aim + side * (.12f + .25f * pull)
                - Vector3.up * (.14f + .85f * release + .22f * pull), weight);
            AimBone(lower, hand, aim - side * (.08f + .2f * pull)
                + Vector3.up * (.1f + .8f * release + .18f * pull), weight);
            if (visual != null)
            {
                Vector3 lift = aim + Vector3.up * (.35f * release + .12f * pull);
                Rotate(hand,
                    Quaternion.FromToRotation(visual.up, lift.normalized) * hand.rotation, weight);
            }
        }

        // Called on every active frame, both before and after the release.
        StormMultiplayerVisual.SendPose(owner, true);

        // Runs once, on the first frame at or after ReleaseAt, because Launch sets fired.
        if (!fired && t >= ReleaseAt)
        {
            // Default muzzle positions are the hand plus 0.4 along aim, or the eye plus 0.65 when
            // the hand bone is missing. When the staff mesh is known, the muzzle is moved to the
            // top centre of its bounds plus 0.06.
            Vector3 projectileOrigin = hand != null
                ? hand.position + aim * .4f
                : owner.GetEyePoint() + aim * .65f;
            if (visual != null && mesh != null && mesh.sharedMesh != null)
            {
                Bounds b = mesh.sharedMesh.bounds;
                projectileOrigin = visual.TransformPoint(
                    new Vector3(b.center.x, b.max.y, b.center.z)) + aim * .06f;
            }

            // Defaults to a point 100 m ahead. RaycastAll returns hits unordered, so they are
            // sorted by distance. The loop skips the player's own colliders, and skips triggers
            // unless they sit on a Character or bird, so the nearest solid or creature sets the
            // aim point.
            Vector3 target = owner.GetEyePoint() + aim * 100f;
            foreach (RaycastHit hit in Physics
                .RaycastAll(owner.GetEyePoint(), aim, 100f, ~0, QueryTriggerInteraction.Collide)
                .OrderBy(x => x.distance))
            {
                if (hit.collider == null ||
                    hit.collider.transform.IsChildOf(owner.transform))
                {
                    continue;
                }

                if (hit.collider.isTrigger &&
                    hit.collider.GetComponentInParent<Character>() == null &&
                    hit.collider.GetComponentInParent<RandomFlyingBird>() == null)
                {
                    continue;
                }

                target = hit.point;
                break;
            }

            // Aiming from the muzzle to the eye-ray target makes the shot converge on the
            // crosshair. If the target lies beside or behind the muzzle (dot below .1, for
            // instance a surface nearer than the muzzle), the plain look direction is used.
            Vector3 dir = (target - projectileOrigin).normalized;
            if (Vector3.Dot(dir, aim) < .1f)
            {
                dir = aim;
            }

            fired = GrootPowers.Launch(owner, staff, projectileOrigin, dir);
            // A failed launch ends the pose at once and undoes the rotations applied earlier in
            // this frame.
            if (!fired)
            {
                active = false;
                Restore();
            }
        }
    }

    /// <summary>
    /// Disabling or destroying the component returns the bones and stops the pose.
    /// </summary>
    private void OnDisable()
    {
        Restore();
        active = false;
    }
}

/// <summary>
/// Patches every Hud method named UpdateStatusEffects, whatever its overload.
/// </summary>
[HarmonyPatch]
internal static class GrootArmorStatusText
{
    /// <summary>
    /// Looked up once. When it is null, Prepare keeps the patch from applying.
    /// </summary>
    private static readonly FieldInfo Root = typeof(Hud).GetField(
        "m_statusEffectListRoot", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

    private static IEnumerable<MethodBase> TargetMethods()
    {
        return typeof(Hud).GetMethods(
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .Where(x => x.Name == "UpdateStatusEffects").Cast<MethodBase>();
    }

    private static bool Prepare()
    {
        return Root != null && typeof(Hud).GetMethods(
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .Any(x => x.Name == "UpdateStatusEffects");
    }

    /// <summary>
    /// Strips a trailing label first so it is never appended twice across frames. It then re-adds
    /// the label only while the armor is active and the trimmed text equals the archery entry,
    /// ignoring case. For example, "Improved archery\nLiving Armor" with active false becomes
    /// "Improved archery".
    /// </summary>
    private static string Display(string value, bool active)
    {
        if (string.IsNullOrEmpty(value))
        {
            return value;
        }

        if (value.EndsWith("\nLiving Armor", StringComparison.Ordinal))
        {
            value = value.Substring(0, value.Length - "\nLiving Armor".Length);
        }

        return active && value.Trim().Equals("Improved archery",
            StringComparison.OrdinalIgnoreCase) ? value + "\nLiving Armor" : value;
    }

    /// <summary>
    /// Runs after the HUD refreshes and rewrites only the texts whose result changed. It lifts
    /// wrapping and overflow limits so the added second line shows. Both TextMeshPro and legacy UI
    /// Text entries under the list root are handled.
    /// </summary>
    private static void Postfix(Hud __instance)
    {
        Component root = Root.GetValue(__instance) as Component;
        if (root == null)
        {
            return;
        }

        bool active = GrootPowers.ArmorActive(Player.m_localPlayer);
        foreach (TMP_Text text in root.GetComponentsInChildren<TMP_Text>(false))
        {
            string display = Display(text.text, active);
            if (display != text.text)
            {
                text.enableWordWrapping = false;
                text.overflowMode = TextOverflowModes.Overflow;
                text.text = display;
            }
        }

        foreach (Text text in root.GetComponentsInChildren<Text>(false))
        {
            string display = Display(text.text, active);
            if (display != text.text)
            {
                text.verticalOverflow = VerticalWrapMode.Overflow;
                text.text = display;
            }
        }
    }
}

internal static class GrootShotFeedback
{
    /// <summary>
    /// Lazily built clips shared by all shots for the life of the process.
    /// </summary>
    private static AudioClip launch, impact;
    private static Material trailMaterial;
    /// <summary>
    /// Each flag lets the diagnostic log line appear once per sound kind.
    /// </summary>
    private static bool loggedLaunch, loggedImpact;

    /// <summary>
    /// Checks the prefab names in order. For each it returns the first non-null ZSFX clip,
    /// otherwise the prefab's AudioSource clip. It returns null when there is no scene or nothing
    /// matches. The lookup is not cached and runs on every sound.
    /// </summary>
    private static AudioClip NativeWood(bool hit)
    {
        ZNetScene scene = ZNetScene.instance;
        if (scene == null)
        {
            return null;
        }

        string[] names = hit
            ? new[] { "sfx_tree_break", "sfx_wood_break", "sfx_tree_hit" }
            : new[] { "sfx_tree_hit", "sfx_wood_hit" };
        foreach (string name in names)
        {
            GameObject prefab = scene.GetPrefab(name);
            if (prefab == null)
            {
                continue;
            }

            ZSFX z = prefab.GetComponentInChildren<ZSFX>(true);
            if (z != null && z.m_audioClips != null)
            {
                AudioClip first = z.m_audioClips.FirstOrDefault(x => x != null);
                if (first != null)
                {
                    return first;
                }
            }

            AudioSource source = prefab.GetComponentInChildren<AudioSource>(true);
            if (source != null && source.clip != null)
            {
                return source.clip;
            }
        }

        return null;
    }

    // Closed-ended synthetic source: a bark crack, carved split, and stressed-grain thump.
    private static AudioClip Clip(bool hit)
    {
        const int rate = 44100;
        int n = (int)(rate * (hit ? .65f : .36f));
        float[] data = new float[n];
        System.Random rng = new System.Random(hit ? 0x2DF : 0xC1);
        float fast = 0, slow = 0, peak = 0;
        float[] splinters = hit
            ? new[] { 0f, .014f, .037f, .081f, .135f }
            : new[] { 0f, .026f, .071f };
        for (int i = 0; i < n; i++)
        {
            float t = i / (float)rate;
            float w = (float)(rng.NextDouble() * 2.0 - 1.0);
            // fast and slow are one-pole low-pass filters of the same white noise. w - slow below
            // is therefore the high-passed part.
            fast = .965f * fast + .035f * w;
            slow = .68f * slow + .32f * w;
            float s = 0;
            for (int k = 0; k < splinters.Length; k++)
            {
                float x = t - splinters[k];
                if (x < 0)
                {
                    continue;
                }

                // Each later splinter burst is quieter. The third (k=2) is scaled by .72² ≈ .52.
                float decay = Mathf.Pow(.72f, k);
                s += decay * ((w - slow) * .72f * Mathf.Exp(-x * 155f) +
                              slow * .55f * Mathf.Exp(-x * 43f));
            }

            float bark = fast * (hit ? 2.4f : 1.45f) * Mathf.Exp(-t * (hit ? 11f : 19f));
            float body = (Mathf.Sin(t * 2 * Mathf.PI * (hit ? 83 : 122)) * .43f +
                          Mathf.Sin(t * 2 * Mathf.PI * (hit ? 151 : 247)) * .23f +
                          Mathf.Sin(t * 2 * Mathf.PI * (hit ? 293 : 393)) * .1f) *
                         Mathf.Exp(-t * (hit ? 13f : 24f));
            // The last 1200 samples (about 27 ms) are faded linearly to zero, so the clip ends
            // without a click.
            data[i] = (s + bark + body) * Mathf.Min(1, (n - i) / 1200f);
            peak = Mathf.Max(peak, Mathf.Abs(data[i]));
        }

        // Dividing by the peak maps samples into [-2, 2]. The ratio to tanh(2) then soft-clips, so
        // the loudest sample lands at exactly ±.96. An all-zero buffer is left untouched.
        if (peak > 0)
        {
            for (int i = 0; i < n; i++)
            {
                data[i] = (float)(System.Math.Tanh(2.0 * data[i] / peak) / System.Math.Tanh(2.0) * .96);
            }
        }

        AudioClip clip = AudioClip.Create(hit
            ? "Root Staff layered wood fracture" : "Root Staff dry branch snap", n, 1, rate, false);
        clip.SetData(data, 0);
        return clip;
    }

    /// <summary>
    /// Without config, audio stays on at volume .65. Clips are synthesized on first use only.
    /// </summary>
    internal static void Sound(Vector3 pos, bool hit)
    {
        MjolnirConfig config = StormSpecialFeedback.Config;
        if (config != null && !config.EnablePowerAudio.Value)
        {
            return;
        }

        AudioClip clip = hit ? impact ?? (impact = Clip(true)) : launch ?? (launch = Clip(false));
        float volume = config == null ? .65f : config.PowerAudioVolume.Value;
        if (volume <= 0)
        {
            return;
        }

        GameObject g = new GameObject(hit ? "Root Staff wood impact audio" : "Root Staff wood launch audio");
        g.transform.position = pos;
        AudioSource source = g.AddComponent<AudioSource>();
        source.clip = clip;
        source.spatialBlend = 1;
        source.dopplerLevel = 0;
        source.rolloffMode = AudioRolloffMode.Logarithmic;
        source.minDistance = hit ? 9 : 4;
        source.maxDistance = hit ? 65 : 35;
        // Impact is boosted more than launch and then clamped. At .65, impact gives 1.69 clamped
        // to 1, and launch gives .78.
        source.volume = Mathf.Clamp01(volume * (hit ? 2.6f : 1.2f));
        source.Play();

        AudioClip native = NativeWood(hit);
        if (native != null)
        {
            // Additional stock wood sample.
            source.PlayOneShot(native, hit ? .62f : .32f);
        }

        if (hit ? !loggedImpact : !loggedLaunch)
        {
            if (hit) loggedImpact = true; else loggedLaunch = true;
            Debug.Log("[ROOT STAFF][SHOT AUDIO] impact=" + hit +
                      " synthesized=" + clip.name + " native=" +
                      (native == null ? "none" : native.name) + " volume=" + source.volume +
                      " minDistance=" + source.minDistance);
        }

        // Destroyed after the longer of the two clips plus .2 s, so neither sound is cut off.
        Object.Destroy(g, Mathf.Max(clip.length, native == null ? 0 : native.length) + .2f);
    }

    /// <summary>
    /// If building a splinter throws, that object is discarded and the loop continues. Launch chips
    /// get a push of 1.5 against the shot direction, impact chips a push of 1 along axis, and both
    /// get 1.5 upward. Impact chips are larger, faster and live .85 s instead of .35 s.
    /// </summary>
    private static void Chips(Vector3 pos, int count, Vector3 axis, bool hit)
    {
        for (int i = 0; i < count; i++)
        {
            GameObject chip = new GameObject("Root Staff root splinter");
            chip.transform.position = pos;
            chip.transform.rotation = UnityEngine.Random.rotation;
            try { StormModel.BuildRootSplinter(chip); }
            catch { Object.Destroy(chip); continue; }

            chip.transform.localScale = Vector3.one * UnityEngine.Random.Range(hit ? .18f : .1f,
                hit ? .55f : .24f);
            GrootSplinter splinter = chip.AddComponent<GrootSplinter>();
            splinter.Velocity = UnityEngine.Random.onUnitSphere *
                                UnityEngine.Random.Range(hit ? 2f : 1f, hit ? 8f : 3f) +
                                axis * (hit ? 1f : -1.5f) + Vector3.up * 1.5f;
            Object.Destroy(chip, hit ? .85f : .35f);
        }
    }

    /// <summary>
    /// The trail material is created once and shared by every projectile. No trail is added when
    /// the sprite shader is unsupported. Any exception is only logged, so the caller keeps running.
    /// </summary>
    internal static void LaunchVisual(GameObject projectile, Vector3 pos, Vector3 direction)
    {
        try
        {
            Shader shader = Shader.Find("Sprites/Default");
            if (shader != null && shader.isSupported)
            {
                if (trailMaterial == null)
                {
                    trailMaterial = new Material(shader);
                }

                TrailRenderer trail = projectile.AddComponent<TrailRenderer>();
                trail.sharedMaterial = trailMaterial;
                trail.time = .16f;
                trail.minVertexDistance = .08f;
                trail.startWidth = .13f;
                trail.endWidth = 0;
                trail.startColor = new Color(.35f, .24f, .12f, .52f);
                trail.endColor = new Color(.32f, .23f, .1f, 0);
                trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                trail.receiveShadows = false;
            }

            Chips(pos, 7, direction, false);
        }
        catch (Exception ex)
        {
            Debug.LogWarning("[ROOT STAFF][SHOT] launch effects: " + ex.Message);
        }
    }

    /// <summary>
    /// An audio failure is caught on its own, so the splinters still spawn.
    /// </summary>
    internal static void Impact(Vector3 pos)
    {
        try { Sound(pos, true); }
        catch (Exception ex)
        {
            Debug.LogWarning("[ROOT STAFF][SHOT] impact audio: " + ex.Message);
        }

        Chips(pos, 22, Vector3.up, true);
    }
}

/// <summary>
/// Moves its object by explicit Euler steps under 9.81 gravity and spins it. It has no collision,
/// and its lifetime is set by the Destroy call in Chips.
/// </summary>
internal sealed class GrootSplinter : MonoBehaviour
{
    internal Vector3 Velocity;

    private void Update()
    {
        float dt = Time.deltaTime;
        Velocity += Vector3.down * 9.81f * dt;
        transform.position += Velocity * dt;
        transform.Rotate(220 * dt, 160 * dt, 90 * dt);
    }
}

/// <summary>
/// Targets only a parameterless GetBodyArmor. Prepare skips the patch unless that method exists and
/// returns float.
/// </summary>
[HarmonyPatch]
internal static class GrootRootArmorScaling
{
    private static MethodBase Method()
    {
        return typeof(Player).GetMethod("GetBodyArmor",
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
            null, Type.EmptyTypes, null);
    }

    private static bool Prepare()
    {
        return Method() is MethodInfo method && method.ReturnType == typeof(float);
    }

    private static MethodBase TargetMethod()
    {
        return Method();
    }

    /// <summary>
    /// Adds the bonus only when the instance is a Player; other characters keep their armor value.
    /// </summary>
    private static void Postfix(Character __instance, ref float __result)
    {
        if (__instance is Player player)
        {
            __result += GrootPowers.ArmorBonus(player);
        }
    }
}

/// <summary>
/// When its object is destroyed, it frees the materials of every child renderer, including inactive
/// ones. Any renderer under it must therefore hold a material not shared with anything else.
/// </summary>
internal sealed class GrootBubbleCleanup : MonoBehaviour
{
    private void OnDestroy()
    {
        foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true))
        {
            if (renderer != null && renderer.sharedMaterial != null)
            {
                Object.Destroy(renderer.sharedMaterial);
            }
        }
    }
}

internal sealed class GrootProtectionShell : MonoBehaviour
{
    private Mesh mesh;
    private Material material;
    private Vector3[] normals;
    private Color[] colors;
    private float next;

    /// <summary>
    /// Builds a scaled sphere child of orb. The collider is disabled at once because Destroy takes
    /// effect only at frame end. Rendering goes through the sprite shader with per-vertex colours,
    /// or else a fixed-colour translucent Standard material.
    /// </summary>
    internal static void Build(GameObject orb)
    {
        GameObject shell = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        shell.name = "Root Staff translucent green protection";
        shell.transform.SetParent(orb.transform, false);
        shell.transform.localScale = new Vector3(2.45f, 2.75f, 2.45f);
        Collider collider = shell.GetComponent<Collider>();
        if (collider != null)
        {
            collider.enabled = false;
            Destroy(collider);
        }

        Renderer renderer = shell.GetComponent<Renderer>();
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        GrootProtectionShell gse = shell.AddComponent<GrootProtectionShell>();
        Shader shader = Shader.Find("Sprites/Default");
        if (shader == null || !shader.isSupported)
        {
            // Without the sprite shader, use a translucent Standard material as fallback.
            shader = Shader.Find("Standard");
            if (shader == null || !shader.isSupported)
            {
                renderer.enabled = false;
                Debug.LogWarning("[ROOT STAFF][SHIELD] no supported shader");
                return;
            }

            // This branch leaves mesh null, so Paint returns early and the sphere keeps this
            // single colour.
            gse.material = new Material(shader);
            Material fallback = gse.material;
            fallback.color = new Color(.32f, .78f, .43f, .16f);
            fallback.SetFloat("_Glossiness", .95f);
            fallback.SetFloat("_Metallic", .15f);
            // These are the Standard shader's transparent, premultiplied-alpha blend settings,
            // with depth writes off.
            fallback.SetFloat("_Mode", 3f);
            fallback.SetOverrideTag("RenderType", "Transparent");
            fallback.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.One);
            fallback.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            fallback.SetInt("_ZWrite", 0);
            fallback.DisableKeyword("_ALPHATEST_ON");
            fallback.DisableKeyword("_ALPHABLEND_ON");
            fallback.EnableKeyword("_ALPHAPREMULTIPLY_ON");
            fallback.renderQueue = 3000;
            renderer.sharedMaterial = fallback;
            Debug.Log("[ROOT STAFF][SHIELD] glossy fallback");
            return;
        }

        gse.material = new Material(shader);
        // White keeps the material neutral so the vertex colours written by Paint decide the
        // shell's look. Queue 3001 draws it after queue-3000 transparents.
        gse.material.color = Color.white;
        gse.material.renderQueue = 3001;
        renderer.sharedMaterial = gse.material;

        MeshFilter filter = shell.GetComponent<MeshFilter>();
        // The mesh is copied so writing colours never alters the shared primitive sphere.
        gse.mesh = Object.Instantiate(filter.sharedMesh);
        filter.sharedMesh = gse.mesh;
        gse.normals = gse.mesh.normals;
        gse.colors = new Color[gse.normals.Length];
        gse.Paint();
        Debug.Log("[ROOT STAFF][SHIELD] translucent green rim/specular sphere shader=" + shader.name);
    }

    /// <summary>
    /// Works in the shell's local space. The light direction is the view direction tilted up and to
    /// the left, so the highlight sits upper-left of the viewer. rim is (1-|facing|)^2.4: 1 at the
    /// silhouette and about .19 when facing is .5.
    /// </summary>
    private void Paint()
    {
        if (mesh == null)
        {
            return;
        }

        Camera camera = Camera.main;
        Vector3 view = camera == null
            ? Vector3.forward
            : transform.InverseTransformDirection((camera.transform.position - transform.position).normalized);
        Vector3 sun = (view + transform.InverseTransformDirection(Vector3.up) * .6f -
                       transform.InverseTransformDirection(Vector3.right) * .32f).normalized;
        // Brightness pulses between .84 and 1 with a period of about 2.6 s.
        float pulse = .92f + .08f * Mathf.Sin(Time.time * 2.4f);
        for (int i = 0; i < normals.Length; i++)
        {
            Vector3 n = normals[i];
            float facing = Vector3.Dot(n, view);
            float rim = Mathf.Pow(1f - Mathf.Abs(facing), 2.4f);
            float spec = Mathf.Pow(Mathf.Max(0, Vector3.Dot(n, sun)), 22f);
            // Faces turned away from the camera keep a quarter of their alpha, so the far side
            // shows faintly through.
            float a = (.035f + .32f * rim + .22f * spec) * pulse * (facing >= 0f ? 1f : .25f);
            colors[i] = new Color(.27f + .5f * spec + .13f * rim,
                .75f + .22f * spec, .39f + .42f * spec + .13f * rim, a);
        }

        mesh.colors = colors;
    }

    /// <summary>
    /// Repaints at most once every .035 s (about 28 times a second) to limit the per-vertex work.
    /// </summary>
    private void LateUpdate()
    {
        if (Time.time < next)
        {
            return;
        }

        next = Time.time + .035f;
        Paint();
    }

    /// <summary>
    /// Frees the mesh copy and the material this component created.
    /// </summary>
    private void OnDestroy()
    {
        if (mesh != null) Destroy(mesh);
        if (material != null) Destroy(material);
    }
}
