/*
 * Holds the two fixed model definitions and returns one for a selection. Resource names follow the
 * embedded manifest resource form of namespace, folder and file name, so they must match the
 * assembly's embedded files exactly.
 */
using ValheimMjolnir.Configuration;

namespace ValheimMjolnir.Presentation
{
    /// <summary>
    /// Immutable embedded resource paths and Unity object names for each
    /// selectable model.
    /// </summary>
    internal static class MjolnirModelDefinitions
    {
        /// <summary>
        /// Each definition is created once and shared for the process.
        /// </summary>
        private static readonly MjolnirModelDefinition Default = new MjolnirModelDefinition(
            MjolnirModelSelection.Default,
            "Default",
            "ValheimMjolnir.Assets.mjolnir.obj",
            "ValheimMjolnir.Assets.mjolnir_albedo.png",
            "ValheimMjolnir.Assets.mjolnir_normal.png",
            "ValheimMjolnir.Assets.mjolnir_mask.png",
            "ValheimMjolnir.Assets.mjolnir-icon-render.png",
            "Jalledex_Mjolnir_Mesh",
            "Jalledex_Mjolnir_Model"
        );

        private static readonly MjolnirModelDefinition Ornate = new MjolnirModelDefinition(
            MjolnirModelSelection.Ornate,
            "Ornate",
            "ValheimMjolnir.Assets.ornate_mjolnir.obj",
            "ValheimMjolnir.Assets.ornate_mjolnir_albedo.png",
            "ValheimMjolnir.Assets.ornate_mjolnir_normal.png",
            "ValheimMjolnir.Assets.ornate_mjolnir_mask.png",
            "ValheimMjolnir.Assets.ornate_mjolnir_icon.png",
            "Jalledex_Mjolnir_Ornate_Mesh",
            "Jalledex_Mjolnir_Ornate_Model"
        );

        internal static bool TryGet(
            MjolnirModelSelection selection,
            out MjolnirModelDefinition definition
        )
        {
            // The selection goes through MjolnirModelCatalog.Normalize before matching. Any result
            // other than Default or Ornate returns false with a null definition.
            switch (MjolnirModelCatalog.Normalize(selection))
            {
                case MjolnirModelSelection.Default:
                    definition = Default;
                    return true;
                case MjolnirModelSelection.Ornate:
                    definition = Ornate;
                    return true;
                default:
                    definition = null;
                    return false;
            }
        }
    }
}
