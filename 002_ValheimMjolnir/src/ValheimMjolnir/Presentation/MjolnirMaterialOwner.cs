/*
 * Destroys the assigned Material together with this component, tying a per-object material's
 * lifetime to its GameObject.
 */
using UnityEngine;

namespace ValheimMjolnir.Presentation;

internal sealed class MjolnirMaterialOwner : MonoBehaviour
{
    internal Material Material { get; set; }

    private void OnDestroy()
    {
        if (Material != null)
        {
            UnityEngine.Object.Destroy(Material);
        }
    }
}
