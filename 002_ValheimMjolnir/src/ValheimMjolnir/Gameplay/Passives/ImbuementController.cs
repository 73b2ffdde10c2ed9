/*
 * Keeps one hammer item imbued for a random span and keeps a glow attached to wherever that item
 * currently is. Apply starts a new span. Tick must be called repeatedly to expire the span and to
 * move or rebuild the glow. IsImbued checks against the same token and expiry time.
 */
using UnityEngine;
using ValheimMjolnir.Configuration;
using ValheimMjolnir.Presentation;

namespace ValheimMjolnir.Gameplay.Passives;

internal sealed class ImbuementController
{
    private readonly MjolnirConfig config;
    private ItemDrop.ItemData token;
    private float expiresAt;
    private GameObject aura;

    internal ImbuementController(MjolnirConfig config)
    {
        this.config = config;
    }

    internal bool IsImbued(ItemDrop.ItemData candidate)
    {
        // Only the exact item that was applied counts as imbued, and only until its expiry time.
        return candidate != null && candidate == token && Time.time < expiresAt;
    }

    internal void Apply(ItemDrop.ItemData imbuedToken, MjolnirWorldActor actor, Player player)
    {
        Reset();
        token = imbuedToken;
        // The duration is random between 8 and the configured maximum clamped to 8–12; a setting
        // of 20 gives 8 to 12 seconds.
        float maximum = Mathf.Clamp(config.ImbuementDuration.Value, 8f, 12f);
        expiresAt = Time.time + UnityEngine.Random.Range(8f, maximum);
        Tick(actor, player);
    }

    internal void Tick(MjolnirWorldActor actor, Player player)
    {
        if (token == null) return;
        if (Time.time >= expiresAt)
        {
            Reset();
            return;
        }

        Transform anchor = FindAnchor(actor, player);
        if (anchor == null)
        {
            DestroyAura();
            return;
        }

        // The glow is rebuilt when the item moves between the world actor and the player's hand,
        // and it gets only the remaining time as its lifetime.
        if (aura == null || aura.transform.parent != anchor)
        {
            DestroyAura();
            aura = MjolnirEffects.CreateHammerAura(anchor, config, expiresAt - Time.time);
        }
    }

    internal void Reset()
    {
        DestroyAura();
        token = null;
        expiresAt = 0f;
    }

    private Transform FindAnchor(MjolnirWorldActor actor, Player player)
    {
        if (token == null) return null;
        // A world actor carrying the token takes precedence over the player's right hand.
        if (actor != null && actor && actor.Token == token) return MjolnirEffects.FindHammerEffectAnchor(actor.gameObject);
        if (player != null && player && player.RightItem == token) return MjolnirEffects.FindHammerEffectAnchor(player.gameObject);
        return null;
    }

    private void DestroyAura()
    {
        if (aura != null)
        {
            UnityEngine.Object.Destroy(aura);
            aura = null;
        }
    }
}
