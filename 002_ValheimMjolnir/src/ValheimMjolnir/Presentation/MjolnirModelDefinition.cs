/*
 * Immutable description of one selectable model. It holds the selection key, a display name used
 * in log messages, embedded resource names for the mesh, its three textures and an icon, and the
 * names given to the parsed mesh and the built material.
 */
using ValheimMjolnir.Configuration;

namespace ValheimMjolnir.Presentation
{
    internal sealed class MjolnirModelDefinition
    {
        internal MjolnirModelDefinition(
            MjolnirModelSelection selection,
            string displayName,
            string meshResource,
            string albedoResource,
            string normalResource,
            string maskResource,
            string iconResource,
            string meshName,
            string materialName
        )
        {
            Selection = selection;
            DisplayName = displayName;
            MeshResource = meshResource;
            AlbedoResource = albedoResource;
            NormalResource = normalResource;
            MaskResource = maskResource;
            IconResource = iconResource;
            MeshName = meshName;
            MaterialName = materialName;
        }

        /// <summary>
        /// MjolnirModel caches loaded assets under this key, so definitions sharing a selection
        /// would share one mesh and texture set.
        /// </summary>
        internal MjolnirModelSelection Selection { get; }

        internal string DisplayName { get; }

        internal string MeshResource { get; }

        internal string AlbedoResource { get; }

        internal string NormalResource { get; }

        internal string MaskResource { get; }

        internal string IconResource { get; }

        internal string MeshName { get; }

        internal string MaterialName { get; }
    }
}
