// Stand-in for the loot add-on with plugin GUID "randyknapp.mods.epicloot", a hard dependency of
// CalvoDexPlugin that CalvoDex names only by GUID and never calls: an empty plugin, so the
// dependency holds.
using BepInEx;

namespace EpicLoot
{
    [BepInPlugin("randyknapp.mods.epicloot", "Epic Loot (stand-in)", "1.0.0")]
    public class EpicLootPlugin : BaseUnityPlugin
    {
    }
}
