/*
 * Builds 64×64 glowing map-marker sprites in code and caches them in static fields until Dispose.
 * CreateWhiteSvgSprite rasterises a hammer shape from rounded rectangles and a ring.
 * CreateWhiteModelOutline scales the opaque part of an existing sprite to fit, keeps only its edge
 * pixels, and hands them to RenderGlowingOutline. Both paths paint the marked pixels near-white
 * and surround them with a blue halo whose alpha falls off with distance to the nearest marked
 * pixel, out to 6.5 pixels. Both return null when no graphics device is present.
 */
using System;
using System.IO;
using UnityEngine;

namespace ValheimMjolnir.Presentation;

internal static class MjolnirMapIcon
{
    private const int TextureSize = 64;
    private const string SvgResourceName = "ValheimMjolnir.Assets.mjolnir-map-marker.svg";

    private static Texture2D texture;
    private static Sprite sprite;
    private static Texture2D modelTexture;
    private static Sprite modelSprite;
    /// <summary>
    /// Instance ID of the sprite the cached outline was built from; it is zero when nothing is
    /// cached.
    /// </summary>
    private static int modelSourceId;

    internal static Sprite CreateWhiteSvgSprite()
    {
        // Returns the cached sprite only while the Unity object is still alive; a destroyed one is
        // rebuilt.
        if (sprite != null && sprite)
        {
            return sprite;
        }

        // The embedded SVG is only checked for presence and non-zero length. Its contents are
        // never parsed, and the shape comes from IsHammerPixel.
        if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null || !HasBundledSvg())
        {
            return null;
        }

        texture = new Texture2D(TextureSize, TextureSize, TextureFormat.RGBA32, mipChain: false)
        {
            name = "Jalledex_Mjolnir_WhiteSvgMapMarker"
        };
        texture.filterMode = FilterMode.Bilinear;
        texture.wrapMode = TextureWrapMode.Clamp;

        // The mask gives a constant-time lookup per pixel, while the coordinate lists feed the
        // nearest-distance search below.
        bool[,] hammerMask = new bool[TextureSize, TextureSize];
        int[] hammerX = new int[TextureSize * TextureSize];
        int[] hammerY = new int[TextureSize * TextureSize];
        int hammerCount = 0;

        for (int y = 0; y < TextureSize; y++)
        {
            for (int x = 0; x < TextureSize; x++)
            {
                if (!IsHammerPixel(x, y))
                {
                    continue;
                }

                hammerMask[x, y] = true;
                hammerX[hammerCount] = x;
                hammerY[hammerCount] = y;
                hammerCount++;
            }
        }

        Color32[] pixels = new Color32[TextureSize * TextureSize];
        for (int y = 0; y < TextureSize; y++)
        {
            for (int x = 0; x < TextureSize; x++)
            {
                int index = y * TextureSize + x;
                if (hammerMask[x, y])
                {
                    pixels[index] = new Color32(245, 252, 255, 255);
                    continue;
                }

                float nearest = float.MaxValue;
                // Brute-force search over every hammer pixel, so a build costs up to 4096 times
                // the hammer pixel count in distance checks; it runs once per cached sprite.
                for (int point = 0; point < hammerCount; point++)
                {
                    float deltaX = x - hammerX[point];
                    float deltaY = y - hammerY[point];
                    float distance = deltaX * deltaX + deltaY * deltaY;
                    if (distance < nearest)
                    {
                        nearest = distance;
                    }
                }

                float actualDistance = Mathf.Sqrt(nearest);
                if (actualDistance > 6.5f)
                {
                    pixels[index] = new Color32(0, 0, 0, 0);
                    continue;
                }

                // Pixels within 1.6 of the shape form a solid blue band at alpha 230; beyond that
                // the glow fades.
                if (actualDistance <= 1.6f)
                {
                    pixels[index] = new Color32(92, 195, 255, 230);
                    continue;
                }

                // falloff runs from 1 at distance 1.6 down to 0 at 6.5. At distance 4.05 it is
                // 0.5, which gives alpha 43 and colour (55, 150, 247).
                float falloff = 1f - ((actualDistance - 1.6f) / 4.9f);
                byte alpha = (byte)Mathf.Clamp((int)(falloff * falloff * 175f), 0, 255);
                byte red = (byte)Mathf.Lerp(25f, 85f, falloff);
                byte green = (byte)Mathf.Lerp(110f, 190f, falloff);
                byte blue = (byte)Mathf.Lerp(240f, 255f, falloff);
                pixels[index] = new Color32(red, green, blue, alpha);
            }
        }

        texture.SetPixels32(pixels);
        texture.Apply(updateMipmaps: false, makeNoLongerReadable: false);
        sprite = Sprite.Create(texture, new Rect(0f, 0f, TextureSize, TextureSize), new Vector2(0.5f, 0.5f), pixelsPerUnit: 100f);
        sprite.name = "Jalledex_Mjolnir_WhiteSvgMapMarker";
        return sprite;
    }

    internal static Sprite CreateWhiteModelOutline(Sprite source, string name)
    {
        // The `!source` test also catches a sprite that has been destroyed but is not yet null.
        if (source == null || !source || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
        {
            return null;
        }

        int sourceId = source.GetInstanceID();
        // Only one outline is cached. A different source sprite disposes it and builds a new one,
        // while a repeat call with the same source returns the cached sprite even if name differs.
        if (modelSprite != null && modelSprite && modelSourceId == sourceId)
        {
            return modelSprite;
        }

        DisposeModelOutline();

        try
        {
            Texture2D sourceTexture = source.texture;
            Color32[] pixels = sourceTexture.GetPixels32();
            Rect rect = source.rect;
            // Converts the sprite's rect in its atlas to inclusive pixel bounds clamped into the
            // texture; a rect at x 10 with width 20 gives left 10 and right 29.
            int left = Mathf.Clamp(Mathf.FloorToInt(rect.x), 0, sourceTexture.width - 1);
            int bottom = Mathf.Clamp(Mathf.FloorToInt(rect.y), 0, sourceTexture.height - 1);
            int right = Mathf.Clamp(Mathf.CeilToInt(rect.xMax) - 1, left, sourceTexture.width - 1);
            int top = Mathf.Clamp(Mathf.CeilToInt(rect.yMax) - 1, bottom, sourceTexture.height - 1);
            // The bounds start inverted, so the first opaque pixel found sets all four.
            int minX = right;
            int minY = top;
            int maxX = left;
            int maxY = bottom;
            bool found = false;

            for (int y = bottom; y <= top; y++)
            {
                for (int x = left; x <= right; x++)
                {
                    // Alpha at or below 24 counts as transparent, both here and when sampling
                    // below.
                    if (pixels[y * sourceTexture.width + x].a <= 24)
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

            float sourceWidth = Mathf.Max(1f, maxX - minX + 1f);
            float sourceHeight = Mathf.Max(1f, maxY - minY + 1f);
            // Fits the opaque bounds into 50 pixels on the longer side. Opaque bounds of 100 by
            // 200 give a scale of 0.25, so each destination pixel steps four source pixels and the
            // figure spans about 50 pixels tall and 25 wide, centred on 31.5.
            float autoScale = Mathf.Min(50f / sourceWidth, 50f / sourceHeight);
            float sourceCenterX = (minX + maxX) * 0.5f;
            float sourceCenterY = (minY + maxY) * 0.5f;
            float destinationCenter = (TextureSize - 1f) * 0.5f;
            bool[,] fill = new bool[TextureSize, TextureSize];

            for (int y = 0; y < TextureSize; y++)
            {
                for (int x = 0; x < TextureSize; x++)
                {
                    int sourceX = Mathf.RoundToInt(sourceCenterX + (x - destinationCenter) / autoScale);
                    int sourceY = Mathf.RoundToInt(sourceCenterY + (y - destinationCenter) / autoScale);
                    // Samples that fall outside the sprite's own rect stay empty, so neighbouring
                    // atlas pixels are never read.
                    if (sourceX < left || sourceX > right || sourceY < bottom || sourceY > top)
                    {
                        continue;
                    }

                    fill[x, y] = pixels[sourceY * sourceTexture.width + sourceX].a > 24;
                }
            }

            bool[,] outline = new bool[TextureSize, TextureSize];
            for (int y = 0; y < TextureSize; y++)
            {
                for (int x = 0; x < TextureSize; x++)
                {
                    if (!fill[x, y])
                    {
                        continue;
                    }

                    // A filled pixel is an edge if any pixel in its 5×5 neighbourhood is empty or
                    // off the texture. This gives an outline about two pixels thick and leaves the
                    // icon hollow.
                    bool edge = false;
                    for (int dy = -2; dy <= 2 && !edge; dy++)
                    {
                        for (int dx = -2; dx <= 2; dx++)
                        {
                            int nx = x + dx;
                            int ny = y + dy;
                            if (nx < 0 || nx >= TextureSize || ny < 0 || ny >= TextureSize || !fill[nx, ny])
                            {
                                edge = true;
                                break;
                            }
                        }
                    }

                    outline[x, y] = edge;
                }
            }

            modelTexture = RenderGlowingOutline(outline, name);
            modelSprite = Sprite.Create(modelTexture, new Rect(0f, 0f, TextureSize, TextureSize), new Vector2(0.5f, 0.5f), pixelsPerUnit: 100f);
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

    /// <summary>
    /// Paints the same halo as CreateWhiteSvgSprite, but around the outline mask instead of the
    /// hammer mask.
    /// </summary>
    private static Texture2D RenderGlowingOutline(bool[,] outline, string name)
    {
        int pixelCount = TextureSize * TextureSize;
        int[] pointX = new int[pixelCount];
        int[] pointY = new int[pixelCount];
        int pointCount = 0;
        for (int y = 0; y < TextureSize; y++)
        {
            for (int x = 0; x < TextureSize; x++)
            {
                if (!outline[x, y])
                {
                    continue;
                }

                pointX[pointCount] = x;
                pointY[pointCount] = y;
                pointCount++;
            }
        }

        Texture2D result = new Texture2D(TextureSize, TextureSize, TextureFormat.RGBA32, mipChain: false)
        {
            name = name
        };
        result.filterMode = FilterMode.Bilinear;
        result.wrapMode = TextureWrapMode.Clamp;
        Color32[] pixels = new Color32[pixelCount];
        for (int y = 0; y < TextureSize; y++)
        {
            for (int x = 0; x < TextureSize; x++)
            {
                int index = y * TextureSize + x;
                if (outline[x, y])
                {
                    pixels[index] = new Color32(245, 252, 255, 255);
                    continue;
                }

                // If the mask is empty, nearest stays at float.MaxValue, so every pixel ends up
                // transparent.
                float nearest = float.MaxValue;
                for (int point = 0; point < pointCount; point++)
                {
                    float deltaX = x - pointX[point];
                    float deltaY = y - pointY[point];
                    nearest = Mathf.Min(nearest, deltaX * deltaX + deltaY * deltaY);
                }

                float distance = Mathf.Sqrt(nearest);
                if (distance > 6.5f)
                {
                    pixels[index] = new Color32(0, 0, 0, 0);
                    continue;
                }

                if (distance <= 1.6f)
                {
                    pixels[index] = new Color32(92, 195, 255, 230);
                    continue;
                }

                float falloff = 1f - ((distance - 1.6f) / 4.9f);
                byte alpha = (byte)Mathf.Clamp((int)(falloff * falloff * 175f), 0, 255);
                pixels[index] = new Color32(
                    (byte)Mathf.Lerp(25f, 85f, falloff),
                    (byte)Mathf.Lerp(110f, 190f, falloff),
                    (byte)Mathf.Lerp(240f, 255f, falloff),
                    alpha);
            }
        }

        result.SetPixels32(pixels);
        result.Apply(updateMipmaps: false, makeNoLongerReadable: false);
        return result;
    }

    /// <summary>
    /// Destroys both cached sprites and their textures. Destroy is deferred to the end of the
    /// frame, and the next Create call builds fresh ones.
    /// </summary>
    internal static void Dispose()
    {
        if (sprite != null)
        {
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

    /// <summary>
    /// The `using` declaration disposes the stream after its length is read.
    /// </summary>
    private static bool HasBundledSvg()
    {
        using Stream stream = typeof(MjolnirMapIcon).Assembly.GetManifestResourceStream(SvgResourceName);
        return stream != null && stream.Length > 0;
    }

    // Draws the hammer shape procedurally, so no runtime SVG dependency is needed.
    private static bool IsHammerPixel(int x, int y)
    {
        // Each part is an outer rounded rectangle minus an inner one, which leaves a frame. The
        // head's wall is three pixels thick and the handle's two, and the handle rises to y 41,
        // overlapping the head's lower wall.
        bool head = IsOutline(
            IsRoundedRectangle(x, y, left: 14, bottom: 39, right: 50, top: 51, radius: 3),
            IsRoundedRectangle(x, y, left: 17, bottom: 42, right: 47, top: 48, radius: 1));
        bool handle = IsOutline(
            IsRoundedRectangle(x, y, left: 28, bottom: 16, right: 36, top: 41, radius: 2),
            IsRoundedRectangle(x, y, left: 30, bottom: 18, right: 34, top: 40, radius: 1));
        // A ring with radii 3 to 6 centred at (32, 11), reaching up to touch the handle's lower
        // end.
        bool sparkleRing = IsRing(x, y, centerX: 32, centerY: 11, outerRadius: 6, innerRadius: 3);
        return head || handle || sparkleRing;
    }

    private static bool IsOutline(bool outer, bool inner)
    {
        return outer && !inner;
    }

    private static bool IsRing(int x, int y, int centerX, int centerY, int outerRadius, int innerRadius)
    {
        int deltaX = x - centerX;
        int deltaY = y - centerY;
        int distanceSquared = deltaX * deltaX + deltaY * deltaY;
        return distanceSquared <= outerRadius * outerRadius && distanceSquared >= innerRadius * innerRadius;
    }

    private static bool IsRoundedRectangle(int x, int y, int left, int bottom, int right, int top, int radius)
    {
        if (x < left || x > right || y < bottom || y > top)
        {
            return false;
        }

        // Clamps the point into the rectangle shrunk by the radius, so only the corners test
        // against a circle. For the head's outer rectangle, corner pixel (14, 39) lies 3 by 3 from
        // (17, 42), and 18 exceeds 9, so it is cut.
        int nearestX = Mathf.Clamp(x, left + radius, right - radius);
        int nearestY = Mathf.Clamp(y, bottom + radius, top - radius);
        int deltaX = x - nearestX;
        int deltaY = y - nearestY;
        return deltaX * deltaX + deltaY * deltaY <= radius * radius;
    }
}
