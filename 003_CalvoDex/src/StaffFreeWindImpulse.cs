/*
 * Lets the player charge and release the Wind Impulse spell using ring quality, by patching the
 * magic mod through Harmony. A postfix on Caster.Update drives every step. When idle it starts a
 * charge on the cast key press, and while charging it advances the charge each tick. On key
 * release FinishCharge casts the spell; CancelCharge handles every other exit. Eitr is drained
 * gradually during the hold, and the jump scales with the eitr paid and the best equipped ring
 * quality. An optional prefix on MT.Paso.HabilidadPaso.Usar suppresses that method while a charge
 * runs or could start.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using MT.Core;
using MT.Core.Habilidades;
using MT.Core.Mana;
using MT.Magia;
using UnityEngine;
using Object = UnityEngine.Object;

namespace CalvoDex
{
    /// <summary>
    /// Lets the local player charge and release the Wind Impulse spell with only a Obdator ring.
    /// State is static and covers one charge at a time. _chargePaid is eitr already taken, and
    /// every cancel path returns it.
    /// </summary>
    internal static class StaffFreeWindImpulse
    {
        /// <summary>
        /// The spell id is matched in FindWindImpulse; the two status names are applied at release.
        /// </summary>
        private const string WindImpulseId = "impulso_viento";
        private const string NoFallStatus = "MT_ImpulsoViento";
        private const string DashStatus = "MT_ImpulsoCarrera";
        /// <summary>
        /// Clamps ring quality in the cap and jump formulas, and is the divisor of both HUD
        /// fractions.
        /// </summary>
        private const int MaxRingQuality = 4;
        private const float MaxChargeMultiplier = 5f;
        /// <summary>
        /// Seconds the key must be held before the charge multiplier begins to rise.
        /// </summary>
        private const float MinChargeTime = 0.25f;

        /// <summary>
        /// Resolved by name at load. If the type or a field is missing, the FieldInfo is null and
        /// ReadConfig uses the fallback values.
        /// </summary>
        private static readonly Type MagicPluginType = AccessTools.TypeByName("MT.Magia.MTMagiaPlugin");
        private static readonly FieldInfo ChargeSpeedField = MagicPluginType == null ? null : AccessTools.Field(MagicPluginType, "CargaVelocidad");
        private static readonly FieldInfo ChargeManaField = MagicPluginType == null ? null : AccessTools.Field(MagicPluginType, "CargaMana");
        /// <summary>
        /// Invoked with no target and no arguments in IsInputBlocked; when it is null that check is
        /// skipped.
        /// </summary>
        private static readonly MethodInfo CanTakeInputMethod = AccessTools.Method(typeof(Caster), "CanTakeInput");

        private static bool _staffFreeCharging;
        private static float _chargeStart;
        private static float _chargePaid;
        private static float _chargeMult = 1f;
        private static int _chargeQuality;
        private static Spell _chargeSpell;
        private static Player _chargePlayer;
        private static bool _errorLogged;

        /// <summary>
        /// True only for the same local player object that started the charge, and only while it is
        /// alive.
        /// </summary>
        internal static bool IsCharging
        {
            get
            {
                Player player = Player.m_localPlayer;
                return _staffFreeCharging && player != null && _chargePlayer == player && !player.IsDead();
            }
        }

        /// <summary>
        /// Maps the multiplier range 1..5 onto 0..1; a multiplier of 3 gives (3 - 1) / 4 = 0.5.
        /// </summary>
        internal static float ChargeFraction
        {
            get
            {
                return Mathf.Clamp01((_chargeMult - 1f) / MaxRingQuality);
            }
        }

        /// <summary>
        /// Shows how far the current ring lets the charge go, on the same scale. Quality 2 allows a
        /// cap of 3, which gives 0.5; quality 4 gives 1. Returns zero when no charge holds a
        /// quality.
        /// </summary>
        internal static float LimitFraction
        {
            get
            {
                if (_chargeQuality <= 0)
                {
                    return 0f;
                }
                return Mathf.Clamp01((ChargeMaxForQuality(_chargeQuality) - 1f) / MaxRingQuality);
            }
        }

        /// <summary>
        /// Does nothing on a headless process. Caster.Update is required: if it is missing, the
        /// exception lands in the catch before any patch is applied. The step method is optional
        /// and is prefixed only when both its type and its method resolve.
        /// </summary>
        internal static void Initialize(Harmony harmony)
        {
            if (CalvoDexPlugin.IsHeadless)
            {
                return;
            }
            try
            {
                MethodInfo update = AccessTools.Method(typeof(Caster), "Update");
                Type patchType = AccessTools.TypeByName("MT.Paso.HabilidadPaso");
                MethodInfo tokiStep = patchType == null ? null : AccessTools.Method(patchType, "Usar");
                if (update == null)
                {
                    throw new MissingMethodException("Required MT.Magia method Caster.Update was not found.");
                }
                harmony.Patch(update, postfix: new HarmonyMethod(typeof(StaffFreeWindImpulse), nameof(UpdatePostfix)));
                if (tokiStep != null)
                {
                    harmony.Patch(tokiStep, prefix: new HarmonyMethod(typeof(StaffFreeWindImpulse), nameof(TokiStepPrefix)));
                }
            }
            catch (Exception e)
            {
                LogErrorOnce("Could not patch staff-free Wind Impulse: " + e);
            }
        }

        /// <summary>
        /// Harmony prefix. Returning false skips the original Usar and makes it report false;
        /// returning true lets it run unchanged.
        /// </summary>
        private static bool TokiStepPrefix(Player p, ref bool __result)
        {
            if (CalvoDexPlugin.IsHeadless)
            {
                return true;
            }
            if (!ShouldBlockTokiStep(p))
            {
                return true;
            }
            __result = false;
            return false;
        }

        /// <summary>
        /// Always blocks during a charge. Otherwise it blocks only when the plugin and the feature
        /// are enabled and the player is alive and not placing. Input must not be blocked,
        /// Focus.HasFocus must be false, the ring quality above zero, the cast key held, and Wind
        /// Impulse known and castable. This mirrors most of the start conditions in TryStartCharge.
        /// </summary>
        private static bool ShouldBlockTokiStep(Player player)
        {
            if (_staffFreeCharging)
            {
                return true;
            }
            if (!CalvoDexPlugin.Enabled.Value || !CalvoDexPlugin.EnableStaffFreeWindImpulse.Value || player == null || player.IsDead() || player.InPlaceMode() || IsInputBlocked() || Focus.HasFocus(player) || ObdatorRings.GetBestEquippedQuality(player) <= 0 || !IsCastKeyHeld())
            {
                return false;
            }
            Spell spell = FindWindImpulse();
            return spell != null && Pergaminos.Knows(player, spell.Id) && Pergaminos.CanCast(player, spell);
        }

        /// <summary>
        /// A null instance cancels any charge. An active charge is advanced whichever instance
        /// ticks, but a new charge starts only from Caster.Instance, on the frame the key goes
        /// down. Any exception cancels the charge, which refunds eitr, and is logged once.
        /// </summary>
        private static void UpdatePostfix(Caster __instance)
        {
            if (CalvoDexPlugin.IsHeadless)
            {
                return;
            }
            try
            {
                if (__instance == null)
                {
                    if (_staffFreeCharging)
                    {
                        CancelCharge(Player.m_localPlayer);
                    }
                    return;
                }
                if (_staffFreeCharging)
                {
                    UpdateStaffFreeCharge();
                    return;
                }
                if (!CalvoDexPlugin.Enabled.Value || !CalvoDexPlugin.EnableStaffFreeWindImpulse.Value || __instance != Caster.Instance || IsInputBlocked() || !IsCastKeyDown())
                {
                    return;
                }
                TryStartCharge();
            }
            catch (Exception e)
            {
                CancelCharge(Player.m_localPlayer);
                LogErrorOnce("Staff-free Wind Impulse tick failed: " + e);
            }
        }

        /// <summary>
        /// Exhaustion, a remaining cooldown and an Alcanza block reason each message the player and
        /// abort. The cooldown is rounded up, so 2.3 s prints as "3 s". No eitr is taken here;
        /// _chargePaid starts at zero and grows in UpdateStaffFreeCharge.
        /// </summary>
        private static void TryStartCharge()
        {
            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead() || player.InPlaceMode() || IsInputBlocked() || Focus.HasFocus(player) || Caster.IsActiveCasting || Caster.SegundoActivo)
            {
                return;
            }

            int quality = ObdatorRings.GetBestEquippedQuality(player);
            if (quality <= 0)
            {
                return;
            }

            Spell spell = FindWindImpulse();
            if (spell == null || !Pergaminos.Knows(player, spell.Id) || !Pergaminos.CanCast(player, spell))
            {
                return;
            }
            if (Agotamiento.IsExhausted(player))
            {
                player.Message(MessageHud.MessageType.TopLeft, I18n.Tr.Get("magia_are_exhausted_can_t_cast"));
                return;
            }
            float cooldown = Esperas.Restante(player, spell);
            if (cooldown > 0f)
            {
                player.Message(MessageHud.MessageType.TopLeft, spell.Name + ": " + Mathf.CeilToInt(cooldown) + " s");
                return;
            }
            string blockReason = null;
            if (!spell.Alcanza(player, ref blockReason))
            {
                if (!string.IsNullOrEmpty(blockReason))
                {
                    player.Message(MessageHud.MessageType.TopLeft, blockReason);
                }
                return;
            }

            // Setting this flag routes later Update ticks to UpdateStaffFreeCharge instead of the
            // start path.
            _staffFreeCharging = true;
            _chargeStart = Time.time;
            _chargePaid = 0f;
            _chargeMult = 1f;
            _chargeQuality = quality;
            _chargeSpell = spell;
            _chargePlayer = player;
        }

        private static void UpdateStaffFreeCharge()
        {
            Player player = Player.m_localPlayer;
            // If the local player object has changed, the charge is dropped and its eitr goes back
            // to the player that paid it.
            if (_chargePlayer != player)
            {
                CancelCharge(_chargePlayer);
                return;
            }
            if (!CalvoDexPlugin.Enabled.Value || !CalvoDexPlugin.EnableStaffFreeWindImpulse.Value || player == null || player.IsDead() || player.IsStaggering() || player.InPlaceMode() || player.IsSwimming() || player.IsAttached() || player.IsEncumbered() || player.InDodge() || IsInputBlocked() || Focus.HasFocus(player) || Caster.IsActiveCasting || Caster.SegundoActivo || _chargeSpell == null || !Pergaminos.Knows(player, _chargeSpell.Id) || !Pergaminos.CanCast(player, _chargeSpell))
            {
                CancelCharge(player);
                return;
            }
            // Quality is read again every tick, so swapping rings mid-charge changes the cap, and
            // removing every ring cancels.
            int quality = ObdatorRings.GetBestEquippedQuality(player);
            if (quality <= 0)
            {
                CancelCharge(player);
                return;
            }
            // Releasing the key is the only path that casts the spell.
            if (!IsCastKeyHeld())
            {
                FinishCharge(player);
                return;
            }

            _chargeQuality = quality;
            // The target grows linearly after the grace period, up to the ring cap. With the
            // fallback speed 0.4, holding for 2.75 s gives 1 + (2.75 - 0.25) * 0.4 = 2.0; with
            // quality 2 the cap is 3, so the target stays 2.0.
            float elapsed = Time.time - _chargeStart;
            float cap = ChargeMaxForQuality(quality);
            float target = Mathf.Min(cap, 1f + Mathf.Max(0f, elapsed - MinChargeTime) * ChargeSpeed());
            // Eitr per multiplier step is the spell's mana cost times the charge cost setting,
            // with a floor of 0.01. A cost of 10 with the fallback 6 gives 60, so reaching
            // multiplier 2 needs 60 eitr paid in total.
            float manaUnit = Mathf.Max(Caster.ManaCost(player, _chargeSpell) * ChargeManaCost(), 0.01f);
            float desiredPaid = (target - 1f) * manaUnit;
            if (desiredPaid > _chargePaid)
            {
                float missing = desiredPaid - _chargePaid;
                // Pays only when the whole missing amount can be covered while the spell's own
                // mana cost still remains in the pool. Otherwise nothing is paid this tick and the
                // charge stalls.
                if (player.GetEitr() - Caster.ManaCost(player, _chargeSpell) >= missing)
                {
                    player.UseEitr(missing);
                    _chargePaid += missing;
                }
            }
            // The multiplier follows what was actually paid, not the target. It is capped again
            // because the cap can drop after a ring change, while the paid amount never falls.
            _chargeMult = Mathf.Min(1f + _chargePaid / manaUnit, cap);
        }

        /// <summary>
        /// Takes a snapshot of the charge and clears all state before any check. Every return below
        /// then leaves the module idle, and refunds use the snapshot.
        /// </summary>
        private static void FinishCharge(Player player)
        {
            Spell spell = _chargeSpell;
            int quality = _chargeQuality;
            float multiplier = _chargeMult;
            float paid = _chargePaid;
            _staffFreeCharging = false;
            _chargeSpell = null;
            _chargeQuality = 0;
            _chargePlayer = null;
            _chargePaid = 0f;
            _chargeMult = 1f;

            if (player == null || spell == null || player.IsDead())
            {
                Refund(player, paid);
                return;
            }

            // Ring quality is read again at release and replaces the snapshot. With no ring left,
            // the spell no longer known or castable, or a cooldown running, the charged eitr is
            // refunded.
            quality = ObdatorRings.GetBestEquippedQuality(player);
            if (quality <= 0 || !Pergaminos.Knows(player, spell.Id) || !Pergaminos.CanCast(player, spell))
            {
                Refund(player, paid);
                return;
            }
            if (Esperas.Restante(player, spell) > 0f)
            {
                Refund(player, paid);
                return;
            }

            try
            {
                bool consumedScroll;
                // Pagar returning false or throwing refunds the charge. Past this block the
                // charged eitr is not returned, even if a release step throws.
                if (!spell.Pagar(player, out consumedScroll))
                {
                    Refund(player, paid);
                    return;
                }
            }
            catch (Exception e)
            {
                Refund(player, paid);
                LogErrorOnce("Staff-free Wind Impulse payment failed: " + e);
                return;
            }

            try
            {
                UsoMagia.Lanzado(player, spell);
                Caster.PlayLaunchSound(player, spell);
                // Skill gain is the spell's Mana, with a floor of 5, divided by 10: Mana 20 gives
                // 2 and Mana 3 gives 0.5.
                player.RaiseSkill(Escuelas.Skill(spell.School), Mathf.Max(spell.Mana, 5f) / 10f);
                ApplyJump(player, quality, multiplier);
                ApplyLaunchStatuses(player);
                CalvoDexPlugin.TrySpawnElementStrike(player);
            }
            catch (Exception e)
            {
                LogErrorOnce("Staff-free Wind Impulse release failed: " + e);
            }
        }

        /// <summary>
        /// With no SEMan neither status is applied. The no-fall effect is removed first, so a
        /// repeat launch adds it again fresh.
        /// </summary>
        private static void ApplyLaunchStatuses(Player player)
        {
            SEMan sem = player.GetSEMan();
            if (sem == null)
            {
                return;
            }
            int hash = NoFallStatus.GetStableHashCode();
            sem.RemoveStatusEffect(hash);
            sem.AddStatusEffect(hash, true);
            Fx.AddSE(player, DashStatus, 0f);
        }

        /// <summary>
        /// Aims along the camera, or Fx.AimDir when there is no camera. The charge is mapped to
        /// 0..1 between 1 and the ring cap, then to a strength factor from 1 to JumpMaxForQuality.
        /// For example, quality 4 with charge 3 gives cap 5, chargeT 0.5 and a factor of 2.5.
        /// </summary>
        private static void ApplyJump(Player player, int quality, float charge)
        {
            Vector3 dir = GameCamera.instance != null ? GameCamera.instance.transform.forward : Fx.AimDir(player);
            float cap = ChargeMaxForQuality(quality);
            float chargeT = Mathf.InverseLerp(1f, cap, Mathf.Clamp(charge, 1f, cap));
            float vert = Mathf.Lerp(1f, JumpMaxForQuality(quality), chargeT);

            // While levitating, the whole impulse goes through Levitacion.Impulsar, and neither
            // ForceJump nor the inertia call runs.
            if (Levitacion.Active)
            {
                Levitacion.Impulsar(dir * 26f * vert);
                return;
            }

            // Vertical speed adds 4 on top of the aimed component. On the ground with an aim below
            // 0.15 it is raised to at least 6.
            float vy = dir.y * 26f * vert + 4f;
            if (player.IsOnGround() && dir.y < 0.15f)
            {
                vy = Mathf.Max(vy, 6f);
            }
            player.ForceJump(new Vector3(dir.x * 26f * vert, vy, dir.z * 26f * vert));
            // Inertia uses the flattened aim direction without normalising it, so a steeper aim
            // gives less horizontal carry.
            ImpulsoInercia.Lanzar(new Vector3(dir.x, 0f, dir.z) * 11f * vert);
        }

        /// <summary>
        /// Clears the state, then returns whatever eitr the charge had taken. It runs on every exit
        /// except a key release.
        /// </summary>
        private static void CancelCharge(Player player)
        {
            float paid = _chargePaid;
            _staffFreeCharging = false;
            _chargeSpell = null;
            _chargeQuality = 0;
            _chargePlayer = null;
            _chargePaid = 0f;
            _chargeMult = 1f;
            Refund(player, paid);
        }

        private static void Refund(Player player, float paid)
        {
            if (player != null && paid > 0f)
            {
                player.AddEitr(paid);
            }
        }

        /// <summary>
        /// Expects a static ConfigEntry&lt;float&gt; field. The fallback is used when the field is
        /// missing, holds another type, or is null.
        /// </summary>
        private static float ReadConfig(FieldInfo field, float fallback)
        {
            return field != null && field.GetValue(null) is ConfigEntry<float> entry ? entry.Value : fallback;
        }

        private static float ChargeSpeed()
        {
            return ReadConfig(ChargeSpeedField, 0.4f);
        }

        private static float ChargeManaCost()
        {
            return ReadConfig(ChargeManaField, 6f);
        }

        /// <summary>
        /// Quality clamped to 1..4 gives a multiplier cap between 2 and 5.
        /// </summary>
        private static float ChargeMaxForQuality(int quality)
        {
            return 1f + Mathf.Clamp(quality, 1, MaxRingQuality);
        }

        /// <summary>
        /// 2.5 at quality 1, rising by 0.5 per level to 4.0 at quality 4.
        /// </summary>
        private static float JumpMaxForQuality(int quality)
        {
            return 2.5f + 0.5f * (Mathf.Clamp(quality, 1, MaxRingQuality) - 1);
        }

        /// <summary>
        /// Linear search of SpellBook.All; returns the first spell with that id, or null.
        /// </summary>
        private static Spell FindWindImpulse()
        {
            foreach (Spell spell in SpellBook.All)
            {
                if (spell.Id == WindImpulseId)
                {
                    return spell;
                }
            }
            return null;
        }

        /// <summary>
        /// Fires only on the frame the key is pressed and starts a charge; IsCastKeyHeld keeps it
        /// going. Alt is demanded only when the setting has the prefix, and holding Alt without the
        /// prefix does not block the key.
        /// </summary>
        private static bool IsCastKeyDown()
        {
            if (CalvoDexPlugin.IsHeadless)
            {
                return false;
            }
            KeyCode key;
            bool alt;
            return TryParseKey(CalvoDexPlugin.StaffFreeCastKey.Value, out key, out alt) && Input.GetKeyDown(key) && (!alt || IsAltHeld());
        }

        private static bool IsCastKeyHeld()
        {
            if (CalvoDexPlugin.IsHeadless)
            {
                return false;
            }
            KeyCode key;
            bool alt;
            return TryParseKey(CalvoDexPlugin.StaffFreeCastKey.Value, out key, out alt) && Input.GetKey(key) && (!alt || IsAltHeld());
        }

        /// <summary>
        /// "Alt+G" sets alt and parses "G" to KeyCode.G. Parsing ignores case, and an empty value
        /// or one that parses to None fails.
        /// </summary>
        private static bool TryParseKey(string value, out KeyCode key, out bool alt)
        {
            key = KeyCode.None;
            alt = false;
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }
            string normalized = value.Trim();
            if (normalized.StartsWith("Alt+", StringComparison.OrdinalIgnoreCase))
            {
                alt = true;
                normalized = normalized.Substring(4);
            }
            return Enum.TryParse(normalized, true, out key) && key != KeyCode.None;
        }

        private static bool IsAltHeld()
        {
            return Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt) || Input.GetKey(KeyCode.AltGr);
        }

        /// <summary>
        /// A headless process always counts as blocked. If the reflective CanTakeInput call throws,
        /// the error is ignored and the UI visibility checks decide.
        /// </summary>
        private static bool IsInputBlocked()
        {
            if (CalvoDexPlugin.IsHeadless)
            {
                return true;
            }
            if (!Application.isFocused || MTKeys.Bloqueadas || Caster.MenuOpen || ElementSelectorUi.IsMenuVisible)
            {
                return true;
            }
            try
            {
                if (CanTakeInputMethod != null && !(bool)CanTakeInputMethod.Invoke(null, null))
                {
                    return true;
                }
            }
            catch
            {
            }
            return Console.IsVisible() || Menu.IsVisible() || InventoryGui.IsVisible() || TextInput.IsVisible() || Minimap.IsOpen() || (Chat.instance != null && Chat.instance.HasFocus());
        }

        /// <summary>
        /// Only the first error of the session reaches the log; later failures from any path are
        /// dropped.
        /// </summary>
        private static void LogErrorOnce(string message)
        {
            if (_errorLogged)
            {
                return;
            }
            _errorLogged = true;
            CalvoDexPlugin.Log.LogError(message);
        }
    }
}
