/*
 * Strike and landing effects are packed into ZPackages and sent through ZRoutedRpc, or spawned
 * directly when routing is not available. Routed calls Register on every broadcast, so the two
 * handlers are bound to whichever ZRoutedRpc instance exists at that moment. The broadcast methods
 * write fields in the same order that OnStrike and OnLanding read them, and each handler ends in
 * the same spawn call as the local fallback.
 */
using UnityEngine;

namespace CalvoDex;

/// <summary>
/// Sends strike and landing visuals to every peer, this one included, over routed RPCs. With
/// SyncToOthers off, or before the network exists, they play here only.
/// </summary>
internal static class RpcSync
{
    /// <summary>
    /// Peers match these RPCs by name, so a peer registered under a different name never receives
    /// the call.
    /// </summary>
    private const string StrikeRpc = "Obdator_ElementStrike";
    private const string LandingRpc = "Obdator_ElementLanding";

    /// <summary>
    /// The ZRoutedRpc the handlers are registered on; a new instance is registered again.
    /// </summary>
    private static ZRoutedRpc _routed;

    internal static void Register()
    {
        ZRoutedRpc rpc = ZRoutedRpc.instance;
        // A null instance means no network exists yet. The reference comparison stops the same
        // instance from getting its handlers registered twice.
        if (rpc == null || rpc == _routed)
            return;
        rpc.Register<ZPackage>(StrikeRpc, OnStrike);
        rpc.Register<ZPackage>(LandingRpc, OnLanding);
        _routed = rpc;
    }

    internal static void Broadcast(Element element, Vector3 position, float duration, float radius, float height, Color tint)
    {
        if (!Routed())
        {
            ElementFx.Spawn(element, position, duration, radius, height, tint);
            return;
        }
        var pkg = new ZPackage();
        pkg.Write((int)element);
        pkg.Write(position);
        pkg.Write(duration);
        pkg.Write(radius);
        pkg.Write(height);
        // The tint travels as a Vector3 of r, g and b, so alpha is not sent and receivers rebuild
        // the colour with alpha 1.
        pkg.Write(new Vector3(tint.r, tint.g, tint.b));
        // Targeting Everybody also reaches the sender through OnStrike, which is why no local
        // Spawn follows this call.
        _routed.InvokeRoutedRPC(ZRoutedRpc.Everybody, StrikeRpc, pkg);
    }

    internal static void BroadcastLanding(Element element, Vector3 position, float fallHeight)
    {
        if (!Routed())
        {
            LandingEffects.Spawn(element, position, fallHeight);
            return;
        }
        var pkg = new ZPackage();
        pkg.Write((int)element);
        pkg.Write(position);
        // Only the element, position and fall height are sent. Each peer passes them to
        // LandingEffects.Spawn.
        pkg.Write(fallHeight);
        _routed.InvokeRoutedRPC(ZRoutedRpc.Everybody, LandingRpc, pkg);
    }

    private static bool Routed()
    {
        if (!CalvoDexPlugin.SyncToOthers.Value)
            return false;
        // Registering here, just before sending, covers a network created after load and a
        // replaced instance.
        Register();
        return _routed != null;
    }

    private static void OnStrike(long sender, ZPackage pkg)
    {
        var element = (Element)pkg.ReadInt();
        Vector3 position = pkg.ReadVector3();
        float duration = pkg.ReadSingle();
        float radius = pkg.ReadSingle();
        float height = pkg.ReadSingle();
        Vector3 tint = pkg.ReadVector3();
        ElementFx.Spawn(element, position, duration, radius, height, new Color(tint.x, tint.y, tint.z));
    }

    private static void OnLanding(long sender, ZPackage pkg)
    {
        var element = (Element)pkg.ReadInt();
        Vector3 position = pkg.ReadVector3();
        // The fall height is read last, after the position, matching the order BroadcastLanding
        // wrote it.
        LandingEffects.Spawn(element, position, pkg.ReadSingle());
    }
}
