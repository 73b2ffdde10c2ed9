/*
 * Builds 64×64 RGBA marker sprites in code: a hammer drawn from rounded rectangles and a ring, and
 * an outline traced from another sprite's opaque pixels, both given the same white core and fading
 * blue halo. Each builder first marks a boolean mask, collects the marked pixel coordinates, then
 * colours every other pixel by its straight-line distance to the nearest marked one. The hammer
 * sprite and the latest model outline live in separate static caches, so repeated calls return the
 * same objects until Dispose runs or, for the outline, a different source sprite replaces it. Both
 * builders return null when there is no graphics device.
 */
using System;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace ValheimMjolnir.Presentation
{
    /// <summary>
    /// Provides the white hammer map marker and white glowing outlines of item icons.
    /// </summary>
    internal static class MjolnirMapIcon
    {
        /// <summary>
        /// Only the presence and non-zero length of this resource are checked; the hammer shape
        /// itself comes from IsHammerPixel, not from the file's contents.
        /// </summary>
        private const string SvgResourceName = "ValheimMjolnir.Assets.mjolnir-map-marker.svg";
        /// <summary>
        /// Side length in pixels of every texture built here. The 50-pixel fit used for model
        /// outlines leaves about 7 pixels on each side, enough for the 6.5-pixel halo.
        /// </summary>
        private const int TextureSize = 64;
        private static Texture2D texture;
        private static Sprite sprite;
        private static Texture2D modelTexture;
        private static Sprite modelSprite;
        /// <summary>
        /// Instance ID of the sprite that modelSprite was built from; it is the cache key, and
        /// DisposeModelOutline resets it to 0.
        /// </summary>
        private static int modelSourceId;

        /// <summary>
        /// Builds the white hammer used by Mjölnir's own map locations. Returns null when Unity has no graphics
        /// device or the bundled SVG resource is missing.
        /// </summary>
        internal static Sprite CreateWhiteSvgSprite()
        {
            // The implicit bool check is false for a destroyed Unity object, so a sprite destroyed
            // elsewhere is rebuilt instead of being returned.
            if (sprite != null && sprite)
            {
                return sprite;
            }

            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null ||
                !HasBundledSvg())
            {
                return null;
            }

            var iconTexture = new Texture2D(TextureSize, TextureSize, TextureFormat.RGBA32, false)
            {
                name = "Jalledex_Mjolnir_WhiteSvgMapMarker"
            };
            iconTexture.filterMode = FilterMode.Bilinear;
            iconTexture.wrapMode = TextureWrapMode.Clamp;
            texture = iconTexture;

            // Rasterize the hammer shape, then surround it with a blue glow that fades with distance.
            var hammer = new bool[TextureSize, TextureSize];
            // One slot per texture pixel, so the coordinate arrays cannot overflow even if every
            // pixel were part of the hammer.
            const int maxVectors = TextureSize * TextureSize;
            int[] ox = new int[maxVectors], oy = new int[maxVectors];
            var outlineCount = 0;
            for (var y = 0; y < TextureSize; y++)
            {
                for (var x = 0; x < TextureSize; x++)
                {
                    if (!IsHammerPixel(x, y))
                    {
                        continue;
                    }

                    hammer[x, y] = true;
                    ox[outlineCount] = x;
                    oy[outlineCount] = y;
                    outlineCount++;
                }
            }

            var data = new Color32[TextureSize * TextureSize];
            for (var y = 0; y < TextureSize; y++)
            {
                for (var x = 0; x < TextureSize; x++)
                {
                    var index = y * TextureSize + x;
                    if (hammer[x, y])
                    {
                        data[index] = new Color32(245, 252, 255, 255);
                        continue;
                    }

                    // Brute-force nearest-pixel search over every hammer pixel. If the mask were
                    // empty, the distance would stay at float.MaxValue and the pixel would become
                    // fully transparent.
                    var squaredDistance = float.MaxValue;
                    for (var outline = 0; outline < outlineCount; outline++)
                    {
                        var dx = x - ox[outline];
                        var dy = y - oy[outline];
                        var dist = dx * dx + dy * dy;
                        if (dist < squaredDistance)
                        {
                            squaredDistance = dist;
                        }
                    }

                    var distance = Mathf.Sqrt(squaredDistance);
                    // Three bands by distance: beyond 6.5 pixels the pixel is transparent, up to
                    // 1.6 it is solid blue at alpha 230, and in between it fades.
                    if (distance > 6.5f)
                    {
                        data[index] = new Color32(0, 0, 0, 0);
                    }
                    else if (distance <= 1.6f)
                    {
                        data[index] = new Color32(92, 195, 255, 230);
                    }
                    else
                    {
                        // t falls from 1 at distance 1.6 to 0 at 6.5. At distance 4.05, t is 0.5,
                        // so alpha is 43 (0.25 × 175), and the colour is (55, 150, 247).
                        var t = 1f - ((distance - 1.6f) / 4.9f);
                        var alpha = (byte)Mathf.Clamp((int)(t * t * 175f), 0, 255);
                        var r = (byte)Mathf.Lerp(25f, 85f, t);
                        var g = (byte)Mathf.Lerp(110f, 190f, t);
                        var b = (byte)Mathf.Lerp(240f, 255f, t);
                        data[index] = new Color32(r, g, b, alpha);
                    }
                }
            }

            texture.SetPixels32(data);
            // Writes the pixels to the GPU without generating mipmaps and leaves the texture
            // readable.
            texture.Apply(false, false);

            // Centre pivot at 100 pixels per unit, so the 64-pixel marker spans 0.64 world units.
            sprite = Sprite.Create(
                texture,
                new Rect(0f, 0f, TextureSize, TextureSize),
                new Vector2(0.5f, 0.5f),
                100f);
            sprite.name = "Jalledex_Mjolnir_WhiteSvgMapMarker";
            return sprite;
        }

        /// <summary>
        /// Converts a Sprite into the same white outline and glow style as the hammer marker. The source Sprite
        /// is never mutated. The result is cached separately from the hammer marker, keyed by the source Sprite.
        /// </summary>
        internal static Sprite CreateWhiteModelOutline(Sprite source, string name)
        {
            if (source == null || !source || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
            {
                return null;
            }

            var sourceId = source.GetInstanceID();
            // Only one model outline is cached. A different source discards it, and the name
            // argument is not part of the key, so a repeat call with the same source returns the
            // sprite under its first name.
            if (modelSprite != null && modelSprite && modelSourceId == sourceId)
            {
                return modelSprite;
            }

            DisposeModelOutline();
            try
            {
                var iconTexture = source.texture;
                var pixels = iconTexture.GetPixels32();
                var cropRect = source.rect;
                // Converts the sprite's rect into an inclusive pixel range within the atlas
                // texture. For a rect at x 10 with width 32, left is 10 and right is ceil(42) − 1
                // = 41, which gives 32 columns.
                var left = Mathf.Clamp(Mathf.FloorToInt(cropRect.x), 0, iconTexture.width - 1);
                var bottom = Mathf.Clamp(Mathf.FloorToInt(cropRect.y), 0, iconTexture.height - 1);
                var right = Mathf.Clamp(Mathf.CeilToInt(cropRect.xMax) - 1, left, iconTexture.width - 1);
                var top = Mathf.Clamp(Mathf.CeilToInt(cropRect.yMax) - 1, bottom, iconTexture.height - 1);

                // Starting the minima at the far edge and the maxima at the near edge lets the
                // first opaque pixel set all four bounds.
                var minX = right;
                var minY = top;
                var maxX = left;
                var maxY = bottom;
                var found = false;
                for (var y = bottom; y <= top; y++)
                {
                    for (var x = left; x <= right; x++)
                    {
                        // Pixels with alpha of 24 or less count as empty, both here and when
                        // sampling below.
                        if (pixels[y * iconTexture.width + x].a <= 24)
                        {
                            continue;
                        }
                        found = true;
                        minX = Mathf.Min(minX, x);
                        minY = Mathf.Min(minY, y);
                        maxX = Mathf.Max(maxX, x);
                        maxY = Mathf.Max(maxY, y);
                    }
                }
                if (!found)
                {
                    return null;
                }

                var width = Mathf.Max(1f, maxX - minX + 1f);
                var height = Mathf.Max(1f, maxY - minY + 1f);
                // Aspect-fits the opaque bounding box into 50 pixels. A 25×10 box gets scale
                // min(2, 5) = 2 and fills a 50×20 area centred on pixel 31.5, the midpoint of
                // 0..63.
                var scale = Mathf.Min(50f / width, 50f / height);
                var centerX = (minX + maxX) * 0.5f;
                var centerY = (minY + maxY) * 0.5f;
                const float iconCenter = 31.5f;

                // Normalize by the actual touched pixels; aspect-fit preserves the distinct silhouette instead of
                // letting transparent margins make every item look the same.
                var sampled = new bool[TextureSize, TextureSize];
                for (var row = 0; row < TextureSize; row++)
                {
                    for (var col = 0; col < TextureSize; col++)
                    {
                        // Nearest-neighbour sampling: each output pixel is mapped back through the
                        // scale to one source pixel. Positions outside the sprite's own rect stay
                        // unset, so neighbouring atlas entries are never read.
                        var sourceX = Mathf.RoundToInt(centerX + ((col - iconCenter) / scale));
                        var sourceY = Mathf.RoundToInt(centerY + ((row - iconCenter) / scale));
                        if (sourceX < left || sourceX > right || sourceY < bottom || sourceY > top)
                        {
                            continue;
                        }

                        var pixel = pixels[sourceY * iconTexture.width + sourceX];
                        sampled[col, row] = pixel.a > 24;
                    }
                }
                var outline = new bool[TextureSize, TextureSize];
                for (var row = 0; row < TextureSize; row++)
                {
                    for (var col = 0; col < TextureSize; col++)
                    {
                        if (!sampled[col, row])
                        {
                            continue;
                        }
                        var isEdge = false;
                        // A set pixel is an edge when any pixel in its 5×5 neighbourhood is unset
                        // or off the texture, which gives a border about two pixels thick. The
                        // break leaves only the inner loop; the !isEdge condition then ends the
                        // outer one.
                        for (var dy = -2; dy <= 2 && !isEdge; dy++)
                        {
                            for (var dx = -2; dx <= 2; dx++)
                            {
                                var nx = col + dx;
                                var ny = row + dy;
                                if (nx < 0 || nx >= TextureSize || ny < 0 || ny >= TextureSize || !sampled[nx, ny])
                                {
                                    isEdge = true;
                                    break;
                                }
                            }
                        }
                        outline[col, row] = isEdge;
                    }
                }

                modelTexture = RenderGlowingOutline(outline, name);
                modelSprite = Sprite.Create(modelTexture, new Rect(0f, 0f, TextureSize, TextureSize),
                    new Vector2(0.5f, 0.5f), 100f);
                modelSprite.name = name;
                modelSourceId = sourceId;
                return modelSprite;
            }
            catch
            {
                DisposeModelOutline();
                return null;
            }
        }

        /// <summary>Releases the hammer marker and the cached outline sprite.</summary>
        internal static void Dispose()
        {
            if (sprite != null)
            {
                // Object.Destroy takes effect at the end of the frame. The fields are cleared
                // right away, so the next Create call builds new objects.
                UnityEngine.Object.Destroy(sprite);
                sprite = null;
            }
            if (texture != null)
            {
                UnityEngine.Object.Destroy(texture);
                texture = null;
            }
            DisposeModelOutline();
        }

        /// <summary>
        /// Same distance-based glow as the hammer marker, applied to an outline mask. The returned
        /// texture belongs to the caller, and CreateWhiteModelOutline keeps it in modelTexture.
        /// </summary>
        private static Texture2D RenderGlowingOutline(bool[,] outline, string name)
        {
            const int maxVectors = TextureSize * TextureSize;
            var ox = new int[maxVectors];
            var oy = new int[maxVectors];
            var count = 0;
            for (var y = 0; y < TextureSize; y++)
            {
                for (var x = 0; x < TextureSize; x++)
                {
                    if (!outline[x, y])
                    {
                        continue;
                    }
                    ox[count] = x;
                    oy[count] = y;
                    count++;
                }
            }

            var outputTexture = new Texture2D(TextureSize, TextureSize, TextureFormat.RGBA32, false) { name = name };
            outputTexture.filterMode = FilterMode.Bilinear;
            outputTexture.wrapMode = TextureWrapMode.Clamp;
            // The colour buffer is sized by maxVectors because it equals the pixel count, 64 × 64.
            var data = new Color32[maxVectors];
            for (var y = 0; y < TextureSize; y++)
            {
                for (var x = 0; x < TextureSize; x++)
                {
                    var info = y * TextureSize + x;
                    if (outline[x, y])
                    {
                        data[info] = new Color32(245, 252, 255, 255);
                        continue;
                    }
                    var squaredDistance = float.MaxValue;
                    for (var edge = 0; edge < count; edge++)
                    {
                        var dx = x - ox[edge];
                        var dy = y - oy[edge];
                        var dist = (float)(dx * dx + dy * dy);
                        squaredDistance = Mathf.Min(squaredDistance, dist);
                    }
                    var distance = Mathf.Sqrt(squaredDistance);
                    if (distance > 6.5f)
                    {
                        data[info] = new Color32(0, 0, 0, 0);
                    }
                    else if (distance <= 1.6f)
                    {
                        data[info] = new Color32(92, 195, 255, 230);
                    }
                    else
                    {
                        var t = 1f - ((distance - 1.6f) / 4.9f);
                        data[info] = new Color32(
                            (byte)Mathf.Lerp(25f, 85f, t),
                            (byte)Mathf.Lerp(110f, 190f, t),
                            (byte)Mathf.Lerp(240f, 255f, t),
                            (byte)Mathf.Clamp((int)(t * t * 175f), 0, 255));
                    }
                }
            }
            outputTexture.SetPixels32(data);
            outputTexture.Apply(false, false);
            return outputTexture;
        }

        private static void DisposeModelOutline()
        {
            if (modelSprite != null)
            {
                UnityEngine.Object.Destroy(modelSprite);
                modelSprite = null;
            }
            if (modelTexture != null)
            {
                UnityEngine.Object.Destroy(modelTexture);
                modelTexture = null;
            }
            modelSourceId = 0;
        }

        private static bool HasBundledSvg()
        {
            var assembly = typeof(MjolnirMapIcon).Assembly;
            // The using block disposes the stream. A missing resource yields a null stream, so the
            // method returns false.
            using (var stream = assembly.GetManifestResourceStream(SvgResourceName))
            {
                return stream != null && stream.Length > 0L;
            }
        }

        /// <summary>
        /// Texture rows count upward from the bottom, so the head frame (rows 39–51) sits above the
        /// handle (16–41) and the ring centred at row 11 sits below it.
        /// </summary>
        private static bool IsHammerPixel(int x, int y)
        {
            // Each part is a hollow frame: the outer rounded rectangle minus a smaller inner one.
            // The head walls are three pixels thick, and the handle's side walls are two.
            var head = IsOutline(
                IsRoundedRectangle(x, y, 14, 39, 50, 51, 3),
                IsRoundedRectangle(x, y, 17, 42, 47, 48, 1));
            var handle = IsOutline(
                IsRoundedRectangle(x, y, 28, 16, 36, 41, 2),
                IsRoundedRectangle(x, y, 30, 18, 34, 40, 1));
            var caps = IsRing(x, y, 32, 11, 6, 3);
            return head || handle || caps;
        }

        private static bool IsOutline(bool outer, bool inner)
        {
            return outer && !inner;
        }

        /// <summary>
        /// Both radii are inclusive. With centre (32, 11), outer radius 6 and inner radius 3, (32,
        /// 17) and (32, 14) are inside the ring, but (32, 13) at squared distance 4 is not.
        /// </summary>
        private static bool IsRing(int x, int y, int centerX, int centerY, int outerRadius, int innerRadius)
        {
            var dx = x - centerX;
            var dy = y - centerY;
            var distanceSquared = dx * dx + dy * dy;
            return distanceSquared <= outerRadius * outerRadius &&
                   distanceSquared >= innerRadius * innerRadius;
        }

        private static bool IsRoundedRectangle(
            int x,
            int y,
            int left,
            int bottom,
            int right,
            int top,
            int radius)
        {
            // Bounds are inclusive on all four sides.
            if (x < left || x > right || y < bottom || y > top)
            {
                return false;
            }

            // Clamps the point into the rectangle shrunk by the radius, then keeps it only if it
            // lies within the radius of that clamped point, which rounds the corners. With bounds
            // 14..50 × 39..51 and radius 3, (15, 40) is 8 ≤ 9 from (17, 42) and stays, while
            // corner (14, 39) is 18 away and is cut.
            var cx = Mathf.Clamp(x, left + radius, right - radius);
            var cy = Mathf.Clamp(y, bottom + radius, top - radius);
            var dx = x - cx;
            var dy = y - cy;
            return dx * dx + dy * dy <= radius * radius;
        }
    }
}
