using HarmonyLib;

namespace CalvoDex;

/// <summary>
/// ZNet.Awake creates the routed RPC; the strike and landing handlers are registered on it at once,
/// so peers that never broadcast still receive.
/// </summary>
[HarmonyPatch(typeof(ZNet), "Awake")]
internal static class ZNetAwakePatch
{
    private static void Postfix()
    {
        RpcSync.Register();
    }
}
