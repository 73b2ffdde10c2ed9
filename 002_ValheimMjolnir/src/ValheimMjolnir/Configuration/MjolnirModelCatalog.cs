/*
 * The selectable hammer models in menu order: Default, Ornate, then Legacy (the donor item's own
 * model and icon). Normalize turns any other stored value into Default, so the item never points
 * at a model it cannot load.
 */
namespace ValheimMjolnir.Configuration
{
    internal static class MjolnirModelCatalog
    {
        internal static MjolnirModelSelection Normalize(MjolnirModelSelection selection) => selection switch
        {
            MjolnirModelSelection.Ornate => MjolnirModelSelection.Ornate,
            MjolnirModelSelection.Legacy => MjolnirModelSelection.Legacy,
            _ => MjolnirModelSelection.Default
        };

        internal static MjolnirModelSelection Next(MjolnirModelSelection selection) => Normalize(selection) switch
        {
            MjolnirModelSelection.Default => MjolnirModelSelection.Ornate,
            MjolnirModelSelection.Ornate => MjolnirModelSelection.Legacy,
            _ => MjolnirModelSelection.Default
        };

        /// <summary>
        /// The Legacy icon is the donor item's sprite, which is used as it is without derived
        /// variants.
        /// </summary>
        internal static bool SupportsReactiveIcon(MjolnirModelSelection selection) =>
            Normalize(selection) != MjolnirModelSelection.Legacy;

        internal static string DisplayName(MjolnirModelSelection selection) => Normalize(selection) switch
        {
            MjolnirModelSelection.Ornate => "Ornate model",
            MjolnirModelSelection.Legacy => "Legacy model",
            _ => "Default model"
        };
    }
}
