// Stand-in for Jotunn's AssetUtils (Jotunn.Utils), written from the add-ons' calls.
using UnityEngine;

namespace Jotunn.Utils
{
    public static class AssetUtils
    {
        /// <summary>A texture for image bytes: a blank placeholder (nothing is drawn here); null when there are no bytes.</summary>
        public static Texture2D LoadImage(byte[] data) => data == null || data.Length == 0 ? null : new Texture2D(2, 2);
    }
}
