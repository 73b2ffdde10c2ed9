/*
 * Builds recoloured copies of Mjolnir's icon and picks one of them from the local player's state.
 * Initialize must run first: it frees any earlier copies, then either borrows the base sprite as
 * the ready sprite or generates five tinted textures with their sprites. GetSpriteForCurrentState
 * prefers the charging pair, then the away pair, flickering between each pair's two sprites by
 * unscaled time; otherwise it returns the ready sprite. Dispose destroys only what this class
 * created.
 */
using System;
using UnityEngine;
using ValheimMjolnir.Gameplay;
using ValheimMjolnir.Items;

namespace ValheimMjolnir.Presentation
{
    /// <summary>
    /// Presents Mjolnir's Valheim sprite according to the hammer's local state.
    ///
    /// The local UI receives concrete sprite/color direction: normal when ready,
    /// away-blue when the core has an observed outside state, and bright charging on
    /// hold/release feedback. The derived sprites only replace it for the local
    /// rendering surface.
    /// </summary>
    internal static class MjolnirReactiveIconPresenter
    {
        /// <summary>
        /// A null or destroyed base icon leaves the current sprites untouched. With
        /// createReactiveVariants false, the away and charging sprites stay null, so every state
        /// resolves to the borrowed base icon.
        /// </summary>
        internal static void Initialize(Sprite baseIcon, bool createReactiveVariants = true)
        {
            if (baseIcon == null || !baseIcon || baseIcon.texture == null)
            {
                return;
            }

            try
            {
                Dispose();
                if (!createReactiveVariants)
                {
                    readySprite = baseIcon;
                    ownsReadySprite = false;
                    return;
                }

                // This flag is set before any texture is built. A Dispose after a failure partway
                // through therefore still destroys whichever variants were created.
                ownsReadySprite = true;
                Texture2D source = baseIcon.texture;
                readyTexture = CreateRunicVariant(
                    source,
                    new Color32(255, 238, 150, 255),
                    new Color32(75, 190, 255, 245),
                    new Color32(25, 100, 240, 150));
                awayTexture = CreateRunicVariant(
                    source,
                    new Color32(80, 150, 255, 255),
                    new Color32(20, 75, 210, 245),
                    new Color32(5, 25, 110, 100));
                awayPulseTexture = CreateRunicVariant(
                    source,
                    new Color32(215, 250, 255, 255),
                    new Color32(50, 190, 255, 255),
                    new Color32(0, 115, 255, 230));
                chargingTexture = CreateRunicVariant(
                    source,
                    new Color32(255, 255, 255, 255),
                    new Color32(0, 220, 255, 255),
                    new Color32(0, 135, 255, 210));
                chargingPulseTexture = CreateRunicVariant(
                    source,
                    new Color32(255, 255, 255, 255),
                    new Color32(90, 255, 255, 255),
                    new Color32(0, 235, 255, 255));

                readySprite = CreateSprite(readyTexture, "Jalledex_Mjolnir_Icon_Ready");
                awaySprite = CreateSprite(awayTexture, "Jalledex_Mjolnir_Icon_Away");
                awayPulseSprite = CreateSprite(awayPulseTexture, "Jalledex_Mjolnir_Icon_AwayPulse");
                chargingSprite = CreateSprite(chargingTexture, "Jalledex_Mjolnir_Icon_Charging");
                chargingPulseSprite = CreateSprite(chargingPulseTexture, "Jalledex_Mjolnir_Icon_ChargingPulse");
            }
            catch (Exception exception)
            {
                Debug.LogWarning(
                    "[ValheimMjolnir] Could not initialize reactive runic icon variants: "
                    + exception.Message);
            }
        }

        /// <summary>
        /// Charging takes priority over away: a player who charges while the hammer is away sees
        /// the charging flicker. Before a successful Initialize, readySprite is null, and
        /// GetInventorySprite turns that null into the item's own icon.
        /// </summary>
        internal static Sprite GetSpriteForCurrentState(Player player, ItemDrop.ItemData item)
        {
            if (player == null || !player || item == null || !MjolnirItemIdentity.IsMjolnir(item))
            {
                return readySprite;
            }

            // Uses the controller on this player when present, otherwise the global current one.
            MjolnirAbilityController abilities =
                player.GetComponent<MjolnirAbilityController>()
                ?? MjolnirAbilityController.Current;
            bool charging = abilities != null && abilities.IsCharging;
            if (charging)
            {
                // At 7 frames per second, each sprite shows for 1/7 s. At an unscaled time of 0.2
                // s, floor(1.4) = 1 is odd, so the pulse sprite shows.
                return Pulse(chargingSprite, chargingPulseSprite, 7f) ?? readySprite;
            }

            // Away lasts for as long as the core still holds a world snapshot.
            MjolnirActiveRegistry registry = MjolnirActiveRegistry.Current;
            bool away = registry != null && registry.TryGetWorldSnapshot(out _);
            if (away)
            {
                // A slower flicker: at 2.4, a time of 0.5 s gives floor(1.2) = 1 (pulse sprite),
                // and 0.9 s gives floor(2.16) = 2 (plain sprite).
                return Pulse(awaySprite, awayPulseSprite, 2.4f) ?? readySprite;
            }

            return readySprite;
        }

        /// <summary>
        /// Destroys the ready sprite only when this class built it. A borrowed base icon belongs to
        /// the caller and is only dropped.
        /// </summary>
        internal static void Dispose()
        {
            if (ownsReadySprite)
            {
                DestroySprite(ref readySprite, ref readyTexture);
            }
            else
            {
                readySprite = null;
                readyTexture = null;
            }

            ownsReadySprite = false;
            DestroySprite(ref awaySprite, ref awayTexture);
            DestroySprite(ref awayPulseSprite, ref awayPulseTexture);
            DestroySprite(ref chargingSprite, ref chargingTexture);
            DestroySprite(ref chargingPulseSprite, ref chargingPulseTexture);
        }

        /// <summary>
        /// Non-Mjolnir items keep their normal icon. For Mjolnir, a null reactive sprite (no local
        /// player, or no initialized variants) also falls back to that icon.
        /// </summary>
        internal static Sprite GetInventorySprite(ItemDrop.ItemData item)
        {
            if (!MjolnirItemIdentity.IsMjolnir(item))
            {
                return item.GetIcon();
            }

            Player localPlayer = Player.m_localPlayer;
            Sprite reactive = localPlayer != null ? GetSpriteForCurrentState(localPlayer, item) : null;
            return reactive ?? item.GetIcon();
        }

        private static Sprite readySprite;
        private static Sprite awaySprite;
        private static Sprite awayPulseSprite;
        private static Sprite chargingSprite;
        private static Sprite chargingPulseSprite;

        private static Texture2D readyTexture;
        private static Texture2D awayTexture;
        private static Texture2D awayPulseTexture;
        private static Texture2D chargingTexture;
        private static Texture2D chargingPulseTexture;
        private static bool ownsReadySprite;

        /// <summary>
        /// Returns low when high is missing, so the result is steady and may be null.
        /// </summary>
        private static Sprite Pulse(Sprite low, Sprite high, float frameRate)
        {
            if (high == null || !high)
            {
                return low;
            }

            bool highFrame = (Mathf.FloorToInt(Time.unscaledTime * frameRate) & 1) != 0;
            return highFrame ? high : low;
        }

        /// <summary>
        /// The sprite covers the whole texture, with a centred pivot and 100 pixels per unit.
        /// </summary>
        private static Sprite CreateSprite(Texture2D texture, string name)
        {
            Sprite sprite = Sprite.Create(
                texture,
                new Rect(0f, 0f, texture.width, texture.height),
                new Vector2(0.5f, 0.5f),
                100f);
            sprite.name = name;
            return sprite;
        }

        /// <summary>
        /// Nulls each reference after destroying it, so a second call does nothing.
        /// </summary>
        private static void DestroySprite(ref Sprite sprite, ref Texture2D texture)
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
        }

        internal static Texture2D CreateRunicVariant(
            Texture2D source,
            Color32 coreColor,
            Color32 innerColor,
            Color32 auraColor)
        {
            // Blitting into a temporary render texture and reading it back gives a CPU-side copy
            // even when the source is not readable. The previously active render texture is
            // restored afterwards.
            RenderTexture previous = RenderTexture.active;
            RenderTexture temporary = RenderTexture.GetTemporary(
                source.width,
                source.height,
                0,
                RenderTextureFormat.ARGB32);
            Graphics.Blit(source, temporary);
            RenderTexture.active = temporary;

            Texture2D variant = new Texture2D(source.width, source.height, TextureFormat.RGBA32, false);
            variant.ReadPixels(new Rect(0f, 0f, temporary.width, temporary.height), 0, 0);
            variant.Apply();
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(temporary);

            Color32[] pixels = variant.GetPixels32();
            int width = variant.width;
            int height = variant.height;
            // Only the right-hand, lower part is tinted, since Unity pixel rows start at the
            // bottom. For a 64×64 icon, minimumX = floor(35.2) = 35 and maximumY = ceil(35.2) =
            // 36, so only pixels with x 35–63 and y 0–36 change.
            int minimumX = Mathf.FloorToInt(width * 0.55f);
            int maximumY = Mathf.CeilToInt(height * 0.55f);

            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int index = y * width + x;
                    Color32 pixel = pixels[index];
                    // Nearly transparent pixels (alpha under 30) and pixels outside the region
                    // keep their original colour.
                    if (pixel.a < 30 || x < minimumX || y > maximumY)
                    {
                        continue;
                    }

                    // The tests run brightest first, so a pixel of (240, 230, 220) takes coreColor
                    // even though it also passes the inner test. A pixel that passes none of the
                    // tests keeps its colour.
                    if (pixel.r >= 230 && pixel.g >= 220 && pixel.b >= 180)
                    {
                        pixels[index] = coreColor;
                    }
                    else if (pixel.b >= 200 && pixel.g >= 180)
                    {
                        pixels[index] = innerColor;
                    }
                    else if (pixel.b >= 180)
                    {
                        pixels[index] = auraColor;
                    }
                }
            }

            variant.SetPixels32(pixels);
            // Uploads the pixels without updating mipmaps and keeps the texture readable.
            variant.Apply(false, false);
            return variant;
        }
    }
}
