/*
 * A MonoBehaviour that forwards throw-charge updates to MjolnirAbilityHudPresenter, gated by the
 * ShowChargeHud setting. Create places it on its own GameObject that survives scene loads and sets
 * both fields. SetCharge and ClearCharge need Create to have run first, because config and
 * abilityHud are set nowhere else.
 */
using ValheimMjolnir.Configuration;
using ValheimMjolnir.Core.Gameplay;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;
using HarmonyLib;
using ValheimMjolnir.Compatibility;
using System;

namespace ValheimMjolnir.Presentation
{
    internal sealed class MjolnirHudPresenter : MonoBehaviour
    {
        private MjolnirConfig config;
        private MjolnirAbilityHudPresenter abilityHud;

        internal static MjolnirHudPresenter Create(
            MjolnirConfig settings,
            MjolnirAbilityHudPresenter abilityHudPresenter)
        {
            GameObject root = new GameObject("Jalledex_Mjolnir_Hud");
            UnityEngine.Object.DontDestroyOnLoad(root);
            MjolnirHudPresenter presenter = root.AddComponent<MjolnirHudPresenter>();
            presenter.config = settings;
            presenter.abilityHud = abilityHudPresenter;
            return presenter;
        }

        internal void SetCharge(ThrowProfile profile)
        {
            // The setting is checked on every call, so turning it off clears a charge display that
            // was already showing.
            if (!config.ShowChargeHud.Value)
            {
                abilityHud.ClearCharge();
                return;
            }

            abilityHud.SetThrowCharge(profile);
        }

        internal void ClearCharge()
        {
            abilityHud.ClearCharge();
        }
    }
}
