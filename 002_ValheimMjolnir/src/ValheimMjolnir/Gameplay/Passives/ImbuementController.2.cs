/*
 * Tracks one imbued item with a randomized expiry time and keeps a single aura object attached to
 * wherever that item currently is. Apply clears any previous state, stores the item, draws a
 * duration and runs one Tick at once. Tick must then be called repeatedly: it clears everything
 * once time runs out, drops the aura while no anchor is found, and rebuilds it when the anchor
 * changes. Each new aura is given the remaining lifetime, so it ends with the imbuement.
 */
using System;
using UnityEngine;
using ValheimMjolnir.Configuration;
using ValheimMjolnir.Presentation;

namespace ValheimMjolnir.Gameplay.Passives
{
    // Owns the timing and lifetime of the imbuement aura. It never grants
    // Mjolnir, spends charge, or changes ability state.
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
            // Matches by reference to the stored item. An expired item reports false here even
            // before Tick has cleared it.
            return candidate != null && candidate == token && Time.time < expiresAt;
        }

        internal void Apply(ItemDrop.ItemData imbuedToken, MjolnirWorldActor actor, Player player)
        {
            Reset();
            token = imbuedToken;
            // The configured duration is clamped to 8–12 seconds, and the roll runs from 8 up to
            // that cap. A setting of 20 yields 8–12 seconds, and a setting of 5 makes the cap 8,
            // so the duration is exactly 8.
            float durationCap = Mathf.Clamp(config.ImbuementDuration.Value, 8f, 12f);
            expiresAt = Time.time + UnityEngine.Random.Range(8f, durationCap);
            Tick(actor, player);
        }

        internal void Tick(MjolnirWorldActor actor, Player player)
        {
            if (token == null)
            {
                return;
            }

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

            // Already attached to the right anchor, so the aura is not recreated on every tick.
            if (aura != null && aura.transform.parent == anchor)
            {
                return;
            }

            DestroyAura();
            aura = MjolnirEffects.CreateHammerAura(anchor, config, expiresAt - Time.time);
        }

        internal void Reset()
        {
            DestroyAura();
            token = null;
            expiresAt = 0f;
        }

        private Transform FindAnchor(MjolnirWorldActor actor, Player player)
        {
            if (token == null)
            {
                return null;
            }

            // The world actor is checked before the player's right hand. The second check on each
            // object also rejects Unity objects that have been destroyed.
            if (actor != null && actor && actor.Token == token)
            {
                return MjolnirEffects.FindHammerEffectAnchor(actor.gameObject);
            }

            if (player != null && player && player.RightItem == token)
            {
                return MjolnirEffects.FindHammerEffectAnchor(player.gameObject);
            }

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
}
