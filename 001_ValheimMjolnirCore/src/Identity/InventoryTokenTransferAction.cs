/*
 * UseVanilla is the zero default value of any unset action field.
 */
namespace ValheimMjolnir.Core.Identity
{
    /// <summary>Transaction-local copy/clone compensation decision.</summary>
    public enum InventoryTokenTransferAction
    {
        UseVanilla,
        PreserveReference
    }
}
