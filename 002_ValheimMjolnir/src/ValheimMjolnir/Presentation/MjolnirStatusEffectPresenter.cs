/*
 * Shows one status-effect icon on the player while their Mjolnir is empowered, naming one of three
 * states and optionally carrying a countdown. Tick is called repeatedly with the current state. It
 * lazily builds a single ScriptableObject prototype, adds it to the player's SEMan once, and
 * afterwards only updates the timer and name on the instance the manager returned. Clear removes
 * that exact instance and forgets the player. Tick calls Clear whenever the icon is switched off,
 * the player is missing, dead or not empowered, or a different player is passed in. An exception
 * in the add path turns the presenter off for the rest of its life.
 */
using System;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using BepInEx.Logging;
using ValheimMjolnir.Configuration;

namespace ValheimMjolnir.Presentation
{
    internal sealed class MjolnirStatusEffectPresenter
    {
        private readonly MjolnirConfig config;
        private readonly ManualLogSource logger;
        private MjolnirEmpoweredStatusEffect prototype;
        private StatusEffect applied;
        private Player appliedTo;
        private bool failed;
        /// <summary>
        /// Resolved once through reflection. When the loading indicator has no such field, this is
        /// null and the loading-screen icon is not used.
        /// </summary>
        private static readonly FieldInfo LoadingSpinnerField =
            typeof(LoadingIndicator).GetField(
                "m_spinner",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        internal MjolnirStatusEffectPresenter(MjolnirConfig config, ManualLogSource logger)
        {
            this.config = config;
            this.logger = logger;
        }

        internal void Tick(Player player, bool empowered, bool godOfThunder,
            float remainingSeconds, bool summonedStorm = false,
            float stormRemainingSeconds = -1f)
        {
            // The failed flag is only ever set, never cleared, so after one exception every Tick
            // just clears the icon.
            if (failed || !config.ShowEmpowermentStatusIcon.Value)
            {
                Clear();
                return;
            }
            if (player == null || !player || player.IsDead() || !empowered)
            {
                Clear();
                return;
            }
            if (appliedTo != player)
            {
                // A session where no update ran at all (loading, death confirm, pause)
                // would otherwise keep the previous player's icon over the new one.
                Clear();
            }

            try
            {
                MjolnirEmpoweredStatusEffect effect = EnsurePrototype();
                if (effect == null)
                {
                    return;
                }
                // God of Thunder takes precedence over a summoned storm. For example, with
                // godOfThunder false, summonedStorm true and stormRemainingSeconds 12, the icon
                // shows 12 s under the summoned-storm name. The plain storm state gets -1.
                effect.RemainingSeconds = godOfThunder ? remainingSeconds
                    : (summonedStorm ? stormRemainingSeconds : -1f);
                effect.m_name = godOfThunder ? "$se_jalledex_mjolnir_godofthunder"
                    : (summonedStorm ? "$se_jalledex_mjolnir_summoned_storm" : "$se_jalledex_mjolnir_storm");

                // Once an instance is installed, the prototype only carries the new values, which
                // are then copied onto the live instance.
                if (applied != null)
                {
                    var live = applied as MjolnirEmpoweredStatusEffect;
                    if (live != null)
                    {
                        // Keep the visible timer live while this exact effect instance
                        // remains installed; no per-frame SE object is allocated.
                        live.RemainingSeconds = effect.RemainingSeconds;
                        live.m_name = effect.m_name;
                    }
                    // Returns even when the installed instance is not of the custom type, so
                    // nothing is added a second time.
                    return;
                }

                SEMan manager = player.GetSEMan();
                if (manager == null)
                {
                    return;
                }
                // ttl 0 = run-until-removed; Clear removes it explicitly.
                applied = manager.AddStatusEffect(effect, false, 0, 0f, -1);
                // The player is recorded only after a successful add, so Clear knows whose SEMan
                // to remove the instance from.
                appliedTo = player;
            }
            catch (Exception ex)
            {
                // Purely presentational. Disable for the session rather than
                // logging every frame.
                failed = true;
                // The full exception, with its stack trace, is logged once. Because of the failed
                // flag, it is not repeated on later frames.
                logger.LogWarning("Mjolnir empowered status icon unavailable; continuing "
                    + $"without it: {ex}");
                // Both references are dropped here, so a later Clear will not try to remove this
                // instance.
                applied = null;
                appliedTo = null;
            }
        }

        internal void Clear()
        {
            // With nothing applied there is nothing to remove, but the player is still forgotten
            // so the next Tick starts clean.
            if (applied == null)
            {
                appliedTo = null;
                return;
            }
            try
            {
                // Remove directly rather than relying on ttl expiry. Remove the
                // instance we added, not an arbitrary representative of its kind.
                SEMan manager = appliedTo != null && appliedTo ? appliedTo.GetSEMan() : null;
                // If the tracked player is gone, removal is skipped and only the local references
                // are dropped.
                if (manager != null)
                {
                    manager.RemoveStatusEffect(applied, true);
                }
            }
            catch (Exception ex)
            {
                logger.LogWarning("Mjolnir empowered status icon could not be removed: " + ex);
            }
            finally
            {
                // The finally block resets state even when removal throws, so Clear never retries
                // the same instance.
                applied = null;
                appliedTo = null;
            }
        }

        private MjolnirEmpoweredStatusEffect EnsurePrototype()
        {
            // Unity's bool check catches a prototype the engine has destroyed; in that case a new
            // one is built.
            if (prototype != null && prototype)
            {
                return prototype;
            }
            // With a null graphics device no prototype is built, and Tick returns without adding
            // anything.
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
            {
                return null;
            }

            var created = ScriptableObject.CreateInstance<MjolnirEmpoweredStatusEffect>();
            created.name = "SE_Jalledex_Mjolnir_Empowered";
            created.m_name = "$se_jalledex_mjolnir_storm";
            created.m_tooltip = "$se_jalledex_mjolnir_empowered_tooltip";
            // Icons are tried in order: the HUD loading spinner's sprite, then the generated white
            // SVG sprite, then the map icon.
            created.m_icon = TryGetLoadingMjolnirIcon()
                ?? MjolnirMapIcon.CreateWhiteSvgSprite()
                ?? MjolnirEffects.MapIcon;
            // A ttl of 0 matches the run-until-removed add in Tick, so only Clear takes the icon
            // away.
            created.m_ttl = 0f;
            prototype = created;
            return prototype;
        }

        private static Sprite TryGetLoadingMjolnirIcon()
        {
            try
            {
                Hud hud = Hud.instance;
                LoadingIndicator indicator = hud != null && hud
                    ? hud.m_loadingIndicator : null;
                // The HUD and the indicator may not exist yet, for example early in loading. Each
                // step falls through to null.
                Image spinner = indicator != null && LoadingSpinnerField != null
                    ? LoadingSpinnerField.GetValue(indicator) as Image
                    : null;
                if (spinner == null || !spinner)
                {
                    return null;
                }

                // An override sprite takes precedence over the base sprite, matching what the
                // Image actually draws.
                Sprite icon = spinner.overrideSprite ?? spinner.sprite;
                return icon != null && icon ? icon : null;
            }
            catch
            {
                // m_spinner is an implementation detail of the vanilla indicator;
                // the caller falls back to the other icons.
                return null;
            }
        }
    }
}
