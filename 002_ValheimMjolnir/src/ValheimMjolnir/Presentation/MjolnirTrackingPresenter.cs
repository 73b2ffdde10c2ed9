/*
 * Keeps one minimap pin at the tracked hammer's world position. Each Tick reads a snapshot from
 * the registry. A missing player or snapshot clears the pin, and an undiscovered hammer also
 * ensures a resting beacon on its drop. A new hammer id, a disabled marker setting, or a replaced
 * Minimap instance removes the pin, and a missing pin is recreated. Icon swaps and throttled
 * position moves set the Minimap's private m_pinUpdateRequired flag by reflection so the map
 * redraws.
 */
using System.Reflection;
using HarmonyLib;
using ValheimMjolnir.Configuration;
using ValheimMjolnir.Core.Gameplay;
using ValheimMjolnir.Gameplay;
using ValheimMjolnir.Items;
using UnityEngine;

namespace ValheimMjolnir.Presentation;

internal sealed class MjolnirTrackingPresenter
{
    /// <summary>
    /// Looked up once through AccessTools and may be null; RequestMapPinRefresh skips the write in
    /// that case.
    /// </summary>
    private static readonly FieldInfo PinUpdateRequired = AccessTools.Field(typeof(Minimap), "m_pinUpdateRequired");

    private readonly MjolnirConfig config;
    private Minimap pinMap;
    private Minimap.PinData pin;
    private string trackedId;
    private readonly MapMarkerUpdateThrottle pinUpdates = new MapMarkerUpdateThrottle();

    internal MjolnirTrackingPresenter(MjolnirConfig settings)
    {
        config = settings;
    }

    internal void Tick(Player player, MjolnirActiveRegistry registry)
    {
        MjolnirWorldSnapshot snapshot;
        if (player == null || !player || !registry.TryGetWorldSnapshot(out snapshot))
        {
            ClearWorld();
            return;
        }

        if (MjolnirItemIdentity.IsUndiscovered(snapshot.Token))
        {
            if (snapshot.Drop != null && snapshot.Drop)
            {
                MjolnirRestingBeacon.Ensure(snapshot.Drop, config);
            }
            ClearWorld();
            return;
        }

        // A changed id removes the old pin, so the check below creates a fresh one.
        if (!string.Equals(trackedId, snapshot.HammerId, System.StringComparison.Ordinal))
        {
            RemovePin();
            trackedId = snapshot.HammerId;
        }

        if (!config.ShowHammerMapMarker.Value)
        {
            RemovePin();
            return;
        }

        // Also recreates the pin when the Minimap it was added to is destroyed or no longer the
        // current instance.
        if (pin == null || pinMap == null || !pinMap || pinMap != Minimap.instance)
        {
            RemovePin();
            CreatePin(snapshot);
        }

        if (pin != null)
        {
            Sprite icon = MjolnirEffects.MapIcon ?? snapshot.Token.GetIcon();
            if (icon != null && pin.m_icon != icon)
            {
                pin.m_icon = icon;
                if (pin.m_iconElement != null)
                {
                    pin.m_iconElement.sprite = icon;
                }
                RequestMapPinRefresh();
            }

            // True when the pin is more than 0.01 m from the hammer (0.0001 squared); the throttle
            // weighs this against the configured interval.
            bool crossedBounds = (pin.m_pos - snapshot.Position).sqrMagnitude > 0.0001f;
            if (pinUpdates.ShouldRefresh(
                    Time.unscaledTime,
                    config.HammerMapUpdateInterval.Value,
                    crossedBounds,
                    false))
            {
                pin.m_pos = snapshot.Position;
                RequestMapPinRefresh();
            }
        }
    }

    internal void ClearWorld()
    {
        trackedId = null;
        RemovePin();
    }

    internal void Dispose()
    {
        ClearWorld();
    }

    private void CreatePin(MjolnirWorldSnapshot snapshot)
    {
        Minimap instance = Minimap.instance;
        if (instance == null || !instance)
        {
            return;
        }

        Sprite icon = MjolnirEffects.MapIcon ?? snapshot.Token.GetIcon();
        pinMap = instance;
        pin = instance.AddPin(
            snapshot.Position,
            Minimap.PinType.Icon4,
            Localize("$item_jalledex_mjolnir"),
            false,
            false,
            0L,
            default(Splatform.PlatformUserID));
        pin.m_icon = icon;
        // Keep the tracking marker at its normal size.
        pin.m_doubleSize = false;
        if (pin.m_iconElement != null)
        {
            pin.m_iconElement.sprite = icon;
        }
        // A fresh pin restarts the throttle so its timing counts from this pin.
        pinUpdates.Reset();
    }

    private void RemovePin()
    {
        if (pin != null && pinMap != null && pinMap)
        {
            pinMap.RemovePin(pin);
        }
        pin = null;
        pinMap = null;
        pinUpdates.Reset();
    }

    private void RequestMapPinRefresh()
    {
        if (PinUpdateRequired != null)
        {
            PinUpdateRequired.SetValue(pinMap, true);
        }
    }

    private static string Localize(string token)
    {
        // Without a localization instance the token shows raw, minus its leading '$'.
        return Localization.instance == null
            ? token.TrimStart('$')
            : Localization.instance.Localize(token);
    }
}
