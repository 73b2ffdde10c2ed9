using System;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ValheimMjolnir.Presentation
{
    /// <summary>
    /// Shared access to the native LightFlicker/LightLod members that the
    /// light presenter rewrites on its light clone.
    ///
    /// Each accessor is nullable: a game build that changed the members degrades
    /// per member. Callers check IsAvailable (all members found) and drive
    /// Light.intensity themselves when it is false.
    /// </summary>
    internal static class MjolnirNativeLightAccess
    {
        /// <summary>
        /// Requires all six members. The MonoUpdaters instance field is checked separately by
        /// FlickerIsDriven.
        /// </summary>
        internal static bool IsAvailable
        {
            get
            {
                return BaseIntensity != null && BasePosition != null && FlickerTime != null &&
                       BaseRange != null && BaseShadowStrength != null && ApplyFlickerSettings != null;
            }
        }

        /// <summary>
        /// Logs which native flicker members could not be reached, if any.
        /// Nothing is logged when all of them are available.
        /// </summary>
        internal static void LogAvailability(ManualLogSource logger)
        {
            if (IsAvailable)
            {
                return;
            }

            logger.LogWarning(
                $"Mjolnir could not reach part of Valheim's LightFlicker/LightLod on this game build " +
                $"(baseIntensity={BaseIntensity != null}, basePosition={BasePosition != null}, " +
                $"time={FlickerTime != null}, baseRange={BaseRange != null}, " +
                $"baseShadowStrength={BaseShadowStrength != null}, applySettings={ApplyFlickerSettings != null}). " +
                "Hammer lighting falls back to driving Light.intensity directly; gameplay is unaffected."
            );
        }

        /// <summary>
        /// These setters do nothing when the member was not found or the flicker is null.
        /// </summary>
        internal static void SetBaseIntensity(LightFlicker flicker, float value)
        {
            if (BaseIntensity != null && flicker != null)
            {
                BaseIntensity(flicker) = value;
            }
        }

        internal static void SetBasePosition(LightFlicker flicker, Vector3 value)
        {
            if (BasePosition != null && flicker != null)
            {
                BasePosition(flicker) = value;
            }
        }

        internal static void SetFlickerTime(LightFlicker flicker, float value)
        {
            if (FlickerTime != null && flicker != null)
            {
                FlickerTime(flicker) = value;
            }
        }

        /// <summary>
        /// Seeds LightLod's cached baseline range and shadow strength.
        /// </summary>
        internal static void SeedLodBaseline(LightLod lod, float range, float shadowStrength)
        {
            // Each field is written independently, so only one of the two may be seeded when the
            // other was not found.
            if (lod == null)
            {
                return;
            }

            if (BaseRange != null)
            {
                BaseRange(lod) = range;
            }

            if (BaseShadowStrength != null)
            {
                BaseShadowStrength(lod) = shadowStrength;
            }
        }

        internal static void ApplySettings(LightFlicker flicker)
        {
            if (ApplyFlickerSettings == null || flicker == null)
            {
                return;
            }

            // Any exception from the game's method is swallowed here.
            try
            {
                ApplyFlickerSettings(flicker);
            }
            catch (Exception)
            {
                // A failed apply is ignored; the light keeps its current settings.
            }
        }

        /// <summary>
        /// True when the game's MonoUpdaters instance exists, i.e. it is driving
        /// LightFlicker.
        /// </summary>
        internal static bool FlickerIsDriven()
        {
            // Also false when any member is missing, so callers take the Light.intensity fallback
            // even while the game's updater runs.
            if (!IsAvailable || MonoUpdatersInstance == null)
            {
                return false;
            }

            try
            {
                // The field is static, hence the null target. The null check on the result uses
                // Unity's object comparison, so a destroyed instance counts as absent.
                return MonoUpdatersInstance.GetValue(null) is MonoUpdaters instance && instance != null;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static AccessTools.FieldRef<TInstance, TField> TryFieldRef<TInstance, TField>(string fieldName)
        {
            try
            {
                // The field is checked for existence first, so FieldRefAccess is only asked for a
                // field that exists.
                return AccessTools.Field(typeof(TInstance), fieldName) == null
                    ? null
                    : AccessTools.FieldRefAccess<TInstance, TField>(fieldName);
            }
            catch (Exception)
            {
                // null member is valid; callers check IsAvailable and fall back.
                return null;
            }
        }

        private static Action<LightFlicker> TryApplySettings()
        {
            try
            {
                MethodInfo method = AccessTools.Method(typeof(LightFlicker), "ApplySettings");

                // Binds an open-instance delegate whose argument becomes the target. A changed
                // signature makes CreateDelegate throw, which yields null.
                return method == null
                    ? null
                    : (Action<LightFlicker>)Delegate.CreateDelegate(typeof(Action<LightFlicker>), method);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// These are resolved once, on first use of the class. A member not found then stays null
        /// for the whole session.
        /// </summary>
        private static readonly AccessTools.FieldRef<LightFlicker, float> BaseIntensity =
            TryFieldRef<LightFlicker, float>("m_baseIntensity");

        private static readonly AccessTools.FieldRef<LightFlicker, Vector3> BasePosition =
            TryFieldRef<LightFlicker, Vector3>("m_basePosition");

        private static readonly AccessTools.FieldRef<LightFlicker, float> FlickerTime =
            TryFieldRef<LightFlicker, float>("m_time");

        private static readonly AccessTools.FieldRef<LightLod, float> BaseRange =
            TryFieldRef<LightLod, float>("m_baseRange");

        private static readonly AccessTools.FieldRef<LightLod, float> BaseShadowStrength =
            TryFieldRef<LightLod, float>("m_baseShadowStrength");

        private static readonly Action<LightFlicker> ApplyFlickerSettings = TryApplySettings();

        private static readonly FieldInfo MonoUpdatersInstance =
            AccessTools.Field(typeof(MonoUpdaters), "s_instance");
    }
}
