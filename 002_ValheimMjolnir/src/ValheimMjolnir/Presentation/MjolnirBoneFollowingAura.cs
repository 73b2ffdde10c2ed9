using UnityEngine;
using ValheimMjolnir.Configuration;
using ValheimMjolnir.Core.Gameplay;
using ValheimMjolnir.Plugin;

namespace ValheimMjolnir.Presentation
{
  /// <summary>
  /// A single-slot aura light parented to the local player's chest bone, or to the
  /// player root when no chest bone is found. The one instance is reused across claims
  /// and switches itself off in any frame in which nothing claims it.
  /// </summary>
  internal sealed class MjolnirBoneFollowingAura : MonoBehaviour
  {
    private const float MinimumAuraRange = 2f;
    private static MjolnirBoneFollowingAura localAura;
    private int claimFrame = -1;
    private Light light;
    private LightFlicker flicker;
    private MjolnirConfig config;
    private MjolnirLightPhase phase;
    private float normalized;

    // The first claim in a frame sets the phase; later claims in the same frame
    // replace it only at equal or higher priority.
    internal static void Claim(
      Player player,
      MjolnirConfig settings,
      MjolnirLightPhase claimedPhase,
      float progress)
    {
      MjolnirBoneFollowingAura aura = localAura;
      // An aura left under a different player is destroyed and rebuilt, so only one aura exists
      // and it always follows the claiming player. The second test catches an object Unity has
      // already destroyed.
      if (aura != null && aura && !aura.transform.IsChildOf(player.transform))
      {
        UnityEngine.Object.Destroy(aura.gameObject);
        aura = null;
      }
      bool first;
      if (aura == null || !aura || !aura.transform.IsChildOf(player.transform))
      {
        Transform chest = ResolveChestBone(player);
        Transform parent = chest ?? player.transform;
        GameObject root = new GameObject("Jalledex_Mjolnir_BoneFollowingAura");
        root.transform.SetParent(parent, false);
        // The chest bone already sits at chest height and needs only a small nudge. The player
        // root does not, so it is lifted 1.1 units.
        root.transform.localPosition = chest != null
          ? new Vector3(0f, 0.04f, 0.08f)
          : new Vector3(0f, 1.1f, 0.08f);
        aura = root.AddComponent<MjolnirBoneFollowingAura>();
        aura.Build(settings);
        localAura = aura;
      }
      aura.config = settings;
      // claimFrame starts at -1, so the first claim after the aura is built always counts as
      // first.
      first = aura.claimFrame != Time.frameCount;
      // This logs only when the aura enters Flight, not on every frame it stays there.
      if (claimedPhase == MjolnirLightPhase.Flying && (first || aura.phase != MjolnirLightPhase.Flying))
      {
        MjolnirPlugin.DebugLog?.Invoke("[Lighting] Flight aura enabled");
      }
      aura.claimFrame = Time.frameCount;
      // Ties go to the later claim, so two claims at the same priority in one frame leave the last
      // one's phase and progress.
      if (first
        || LightningLightMath.Priority(claimedPhase) >= LightningLightMath.Priority(aura.phase))
      {
        aura.phase = claimedPhase;
        aura.normalized = Mathf.Clamp01(progress);
      }
      // LateUpdate disables this component in any unclaimed frame, so every claim has to enable it
      // again.
      aura.enabled = true;
    }

    // The chest bone, or the spine when the rig has no chest bone.
    private static Transform ResolveChestBone(Player player)
    {
      Animator animator = player.GetComponentInChildren<Animator>();
      if (animator == null || !animator.isHuman)
      {
        return null;
      }
      return animator.GetBoneTransform(HumanBodyBones.Chest)
        ?? animator.GetBoneTransform(HumanBodyBones.Spine);
    }

    private void Build(MjolnirConfig settings)
    {
      this.config = settings;
      this.light = MjolnirLighting.CreateEmitter(
        this.transform,
        MjolnirLighting.SceneColor(),
        LightRenderMode.Auto);
      this.light.shadows = LightShadows.None;
      this.light.renderMode = LightRenderMode.Auto;
      this.flicker = MjolnirLighting.AttachFlicker(this.light, 0.18f, 6.5f, 0.006f);
      this.light.enabled = false;
      this.flicker.enabled = false;
    }

    // Switches the light off when bone-following lighting is not in use or nothing
    // claimed the aura this frame.
    private void LateUpdate()
    {
      if (!MjolnirLightingModeController.UsesBoneFollowing(this.config)
        || this.claimFrame != Time.frameCount)
      {
        // Everything is zeroed and the component disables itself, so LateUpdate stops running
        // until the next Claim.
        MjolnirNativeLightAccess.SetBaseIntensity(this.flicker, 0f);
        this.flicker.enabled = false;
        this.light.intensity = 0f;
        this.light.enabled = false;
        this.enabled = false;
        return;
      }
      LightningLightProfile profile = LightningLightMath.Profile(this.phase, this.normalized);
      // For example, a Flight profile intensity of 2 gives 2 × 0.62 = 1.24 before exposure and
      // configured scale.
      float intensity = profile.Intensity
        * IntensityFraction(this.phase)
        * MjolnirLighting.Exposure()
        * MjolnirLighting.ConfiguredScale(this.config);
      this.light.color = MjolnirLighting.SceneColor();
      // For example, a profile range of 3 in Flight with a range scale of 1 gives 1.86, which is
      // raised to the 2-unit floor.
      this.light.range = Mathf.Max(
        MinimumAuraRange,
        profile.Range * RangeFraction(this.phase) * MjolnirLighting.RangeScale());
      this.flicker.m_flickerIntensity = profile.Flicker * 0.45f;
      this.flicker.enabled = true;
      this.light.enabled = true;
      MjolnirNativeLightAccess.SetBaseIntensity(this.flicker, intensity);
      // When the flicker drives the light, only its base intensity is set. Writing intensity here
      // as well would compete with it.
      if (!MjolnirLighting.FlickerIsDriven())
      {
        this.light.intensity = intensity;
      }
    }

    // Fractions of the freestanding scene exposure so the bone-parented aura reads
    // dim and intimate rather than as a torch.
    private static float IntensityFraction(MjolnirLightPhase activePhase)
    {
      switch (activePhase)
      {
        case MjolnirLightPhase.Flying: return 0.62f;
        case MjolnirLightPhase.Throwing: return 0.58f;
        case MjolnirLightPhase.Slamming: return 0.52f;
        case MjolnirLightPhase.Recalling: return 0.5f;
        default: return 0.42f;
      }
    }

    /// <summary>
    /// These are the range counterparts of IntensityFraction, and they are applied before the
    /// 2-unit floor.
    /// </summary>
    private static float RangeFraction(MjolnirLightPhase activePhase)
    {
      switch (activePhase)
      {
        case MjolnirLightPhase.Flying: return 0.62f;
        case MjolnirLightPhase.Throwing: return 0.6f;
        default: return 0.56f;
      }
    }

    private void OnDestroy()
    {
      // The static is cleared only while it still points here, so destroying an old aura never
      // drops a newer one.
      if (localAura == this)
      {
        localAura = null;
      }
    }
  }
}
