/*
 * Draws one IMGUI panel of text rows and progress bars for hammer state, worthiness, stored
 * lightning, ability charge and cooldowns, placed just below the minimap when that can be found.
 * Callers push readings through the Set methods. Each setter stores the bar fraction on every call
 * but rebuilds localized text only when the rounded value it shows changes, and it keeps that last
 * value in a sentinel field. A negative fraction or empty text marks a row as hidden. OnGUI counts
 * visible rows from those same markers to size the panel, then draws the rows in a fixed order.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using ValheimMjolnir.Configuration;
using ValheimMjolnir.Core.Gameplay;

namespace ValheimMjolnir.Presentation
{
    /// <summary>One extension-owned panel below the native minimap.</summary>
    internal sealed class MjolnirAbilityHudPresenter : MonoBehaviour
    {
        private static readonly Color PanelText = new Color(0.78f, 0.90f, 1f, 1f);
        private static readonly Color BarBackground = new Color(0.05f, 0.07f, 0.10f, 0.75f);
        private static readonly Color StoredLightningFill = new Color(0.36f, 0.74f, 1f, 0.95f);
        private static readonly Color WorthinessFill = new Color(0.85f, 0.78f, 0.45f, 0.95f);
        private static readonly Color ChargeFill = new Color(1f, 0.86f, 0.45f, 0.95f);
        private static readonly Color StageMark = new Color(0.85f, 0.95f, 1f, 0.85f);
        private static readonly Color CooldownFill = new Color(0.50f, 0.56f, 0.66f, 0.90f);
        private const float PanelWidth = 250f;
        private const float RowHeight = 18f;
        private const float BarHeight = 9f;
        private const float Padding = 9f;
        private const float MinimapGap = 8f;
        private const float FallbackRightMargin = 18f;
        private const float FallbackTopFraction = 0.26f;
        /// <summary>
        /// Caps the cooldown rows and sizes the parallel cooldown arrays; SetCooldowns drops any
        /// readings past this many.
        /// </summary>
        private const int MaximumCooldownRows = 5;

        /// <summary>
        /// Reflected handle to the minimap's small-map root; if it is null, ResolveMinimapRoot
        /// yields null and the panel stays at the fallback position.
        /// </summary>
        private static readonly FieldInfo SmallMapRoot =
            AccessTools.Field(typeof(Minimap), "m_smallRoot");

        private MjolnirConfig config;
        private GUIStyle panelStyle;
        private GUIStyle labelStyle;
        private GUIStyle valueStyle;
        private GUIStyle timeStyle;
        private Texture2D fill;
        private string hammerStateText = string.Empty;
        /// <summary>
        /// Tokens the current hammer text was built from, so SetHammerState can skip re-localizing
        /// while they stay the same.
        /// </summary>
        private string hammerStateFor;
        private string hammerAbilityFor;
        private string storedLightningText = string.Empty;
        /// <summary>
        /// Fractions of -1 mean the row is hidden; OnGUI tests each fraction with &gt;= 0.
        /// </summary>
        private float storedLightning01 = -1f;
        /// <summary>
        /// int.MinValue never equals a real rounded count, so the first call after a reset always
        /// rebuilds the text.
        /// </summary>
        private int storedLightningShown = int.MinValue;
        private string worthinessText = string.Empty;
        private float worthiness01 = -1f;
        private WorthinessTier worthinessTierShown = (WorthinessTier)(-1);
        private int worthinessShown = int.MinValue;
        private string chargeText = string.Empty;
        private string chargeDetailText = string.Empty;
        private string chargeLabelFor;
        private string chargeStageFor;
        private float charge01 = -1f;
        /// <summary>
        /// Positions of stage ticks along the charge bar, as fractions; any value outside (0, 1)
        /// draws no tick.
        /// </summary>
        private float chargeMarkA = -1f;
        private float chargeMarkB = -1f;
        private int chargePercentShown = int.MinValue;
        private ThrowChargeTier throwTierShown = (ThrowChargeTier)(-1);
        private int throwRangeShown = int.MinValue;
        private int throwDamageHundredthsShown = int.MinValue;
        private RectTransform minimapRoot;
        private Canvas minimapCanvas;
        /// <summary>
        /// Reused buffer for GetWorldCorners, so positioning allocates nothing per frame.
        /// </summary>
        private readonly Vector3[] minimapCorners = new Vector3[4];
        private int cooldownRows;
        private readonly string[] cooldownNames = new string[MaximumCooldownRows];
        private readonly string[] cooldownTimes = new string[MaximumCooldownRows];
        /// <summary>
        /// Ability id whose localized name is cached in each slot; clearing it forces the names to
        /// be rebuilt on the next SetCooldowns.
        /// </summary>
        private readonly string[] cooldownIdShown = new string[MaximumCooldownRows];
        private readonly int[] cooldownTenthsShown = new int[MaximumCooldownRows];
        private readonly float[] cooldownFractions = new float[MaximumCooldownRows];

        /// <summary>
        /// Puts the presenter on a GameObject that survives scene loads; config is set after
        /// AddComponent, and OnGUI checks for a null config to cover the gap.
        /// </summary>
        internal static MjolnirAbilityHudPresenter Create(MjolnirConfig settings)
        {
            var owner = new GameObject("Jalledex_Mjolnir_AbilityHud");
            DontDestroyOnLoad(owner);
            var presenter = owner.AddComponent<MjolnirAbilityHudPresenter>();
            presenter.config = settings;
            return presenter;
        }

        internal void SetHammerState(MjolnirHammerStateLabel label)
        {
            // Hiding also clears the cached tokens, so turning the indicator back on rebuilds the
            // text.
            if (!config.ShowHammerStateIndicator.Value || !label.HasHammer)
            {
                hammerStateText = string.Empty;
                hammerStateFor = null;
                hammerAbilityFor = null;
                return;
            }
            // The emptiness check makes sure the text is built at least once, even when the tokens
            // match the cleared cache.
            if (hammerStateFor == label.HammerToken && hammerAbilityFor == label.AbilityToken &&
                !string.IsNullOrEmpty(hammerStateText))
                return;
            hammerStateFor = label.HammerToken;
            hammerAbilityFor = label.AbilityToken;
            string hammer = MjolnirPowerNames.Localize(label.HammerToken);
            // Shows the hammer name alone, or the hammer name and the ability name joined by a
            // spaced middle dot.
            hammerStateText = string.IsNullOrEmpty(label.AbilityToken)
                ? hammer
                : hammer + "  " + '\u00b7' + "  " + MjolnirPowerNames.Localize(label.AbilityToken);
        }

        /// <summary>Worthiness meter toward Thor's Might.</summary>
        internal void SetWorthiness(bool hasHammer, float level)
        {
            // The tier is computed first because the top Mighty tier hides the meter altogether.
            WorthinessTier tier = WorthinessTierPolicy.FromLevel(level);
            if (!config.ShowWorthiness.Value || !hasHammer || tier == WorthinessTier.Mighty)
            {
                ClearWorthiness();
                return;
            }
            // The fraction is updated on every call so the bar moves smoothly, but the text
            // changes only when the rounded level or the tier changes; e.g. 12.4 rounds to 12 and
            // 12.6 to 13.
            worthiness01 = WorthinessTierPolicy.ProgressToNext(level);
            int whole = Mathf.RoundToInt(level);
            if (tier == worthinessTierShown && whole == worthinessShown)
                return;
            worthinessTierShown = tier;
            worthinessShown = whole;
            // Text is the tier name, the rounded level and the next tier's threshold with no
            // decimals.
            worthinessText = MjolnirPowerNames.Localize(MjolnirPowerNames.TierToken(tier)) +
                "  " + whole + " / " +
                WorthinessTierPolicy.NextThreshold(tier).ToString("0");
        }

        /// <summary>
        /// Returns to the hidden state and resets the sentinels, so the next shown value rebuilds
        /// the text.
        /// </summary>
        private void ClearWorthiness()
        {
            worthiness01 = -1f;
            worthinessText = string.Empty;
            worthinessTierShown = (WorthinessTier)(-1);
            worthinessShown = int.MinValue;
        }

        internal void SetStoredLightning(float charge, float cap)
        {
            // A cap of zero or less hides the meter, which also keeps the division by cap below
            // from dividing by zero.
            if (!config.ShowStoredLightningMeter.Value || cap <= 0f)
            {
                storedLightning01 = -1f;
                storedLightningText = string.Empty;
                storedLightningShown = int.MinValue;
                return;
            }
            // E.g. charge 37.6 with cap 50 fills 0.752 of the bar, and the text shows 38 / 50.
            storedLightning01 = Mathf.Clamp01(charge / cap);
            int text = Mathf.RoundToInt(charge);
            if (text == storedLightningShown)
                return;
            storedLightningShown = text;
            storedLightningText = MjolnirPowerNames.Localize("$hud_mjolnir_stored_lightning") +
                "  " + text + " / " + cap.ToString("0");
        }

        internal void SetCharge(string labelToken, string stageToken, float normalized,
            float markA, float markB)
        {
            // A negative normalized value is how callers hide this meter.
            if (!config.ShowAbilityChargeMeter.Value || normalized < 0f)
            {
                ClearCharge();
                return;
            }
            charge01 = Mathf.Clamp01(normalized);
            chargeMarkA = markA;
            chargeMarkB = markB;
            int percent = Mathf.RoundToInt(charge01 * 100f);
            // With a stage token the text has no percent, so a change in percent alone does not
            // rebuild it; without a stage token, each percent step rebuilds it.
            if (chargeLabelFor == labelToken && chargeStageFor == stageToken &&
                (!string.IsNullOrEmpty(stageToken) || percent == chargePercentShown))
                return;
            chargeLabelFor = labelToken;
            chargeStageFor = stageToken;
            chargePercentShown = percent;
            // Clears the throw detail and the throw tier sentinel, so a later SetThrowCharge
            // rebuilds after this generic charge has taken the row.
            chargeDetailText = string.Empty;
            throwTierShown = (ThrowChargeTier)(-1);
            string label = MjolnirPowerNames.Localize(labelToken);
            chargeText = string.IsNullOrEmpty(stageToken)
                ? label + "  " + percent + "%"
                : label + "  " + '\u00b7' + "  " + MjolnirPowerNames.Localize(stageToken);
        }

        /// <summary>
        /// Shares the charge row and bar with SetCharge and adds a detail row with percent, range
        /// and damage.
        /// </summary>
        internal void SetThrowCharge(ThrowProfile profile)
        {
            if (!config.ShowChargeHud.Value)
            {
                ClearCharge();
                return;
            }
            charge01 = Mathf.Clamp01(profile.NormalizedCharge);
            // Fixed stage ticks at 20% and 95% of the bar.
            chargeMarkA = 0.2f;
            chargeMarkB = 0.95f;
            int percent = Mathf.RoundToInt(charge01 * 100f);
            int range = Mathf.RoundToInt(profile.Range);
            // The damage multiplier is kept in hundredths so the cache compares exactly what the
            // two-decimal text shows; e.g. 1.254 becomes 125, shown as x1.25.
            int damage = Mathf.RoundToInt(profile.DamageMultiplier * 100f);
            if (profile.Tier == throwTierShown && percent == chargePercentShown &&
                range == throwRangeShown && damage == throwDamageHundredthsShown)
                return;
            // Nulls the generic tokens so a later SetCharge does not match its cache and skip
            // rebuilding.
            chargeLabelFor = null;
            chargeStageFor = null;
            chargePercentShown = percent;
            throwTierShown = profile.Tier;
            throwRangeShown = range;
            throwDamageHundredthsShown = damage;
            chargeText = MjolnirPowerNames.Localize("$hud_mjolnir_power_throw") + "  " + '\u00b7' + "  " +
                ThrowTierName(profile.Tier);
            // E.g. percent 80, range 24 and damage 150 give "80%  ·  24 m  ·  x1.50".
            chargeDetailText = percent + "%" + "  " + '\u00b7' + "  " + range + " m  " + '\u00b7' + "  x" +
                (damage / 100f).ToString("0.00");
        }

        /// <summary>
        /// Resets the generic and throw caches together, because both setters write to the same
        /// row.
        /// </summary>
        internal void ClearCharge()
        {
            charge01 = -1f;
            chargeMarkA = -1f;
            chargeMarkB = -1f;
            chargeText = string.Empty;
            chargeDetailText = string.Empty;
            chargeLabelFor = null;
            chargeStageFor = null;
            chargePercentShown = int.MinValue;
            throwTierShown = (ThrowChargeTier)(-1);
            throwRangeShown = int.MinValue;
            throwDamageHundredthsShown = int.MinValue;
        }

        /// <summary>
        /// Takes at most the smallest of count, rows.Length and five rows; durations lines up with
        /// rows, and a missing or non-positive duration shows a full bar.
        /// </summary>
        internal void SetCooldowns(CooldownReading[] rows, int count, float[] durations)
        {
            // Forgetting the ids means the names are re-localized when the indicators are turned
            // back on.
            if (!config.ShowCooldownIndicators.Value)
            {
                cooldownRows = 0;
                Array.Clear(cooldownIdShown, 0, cooldownIdShown.Length);
                return;
            }
            int retained = Math.Min(Math.Min(count, rows.Length), MaximumCooldownRows);
            for (int i = 0; i < retained; i++)
            {
                CooldownReading row = rows[i];
                // The name is re-localized only when a different ability moves into this slot;
                // resetting the tenths forces its time text to rebuild too.
                if (cooldownIdShown[i] != row.AbilityId)
                {
                    cooldownIdShown[i] = row.AbilityId;
                    cooldownNames[i] = MjolnirPowerNames.Localize(MjolnirPowerNames.Token(row.AbilityId));
                    cooldownTenthsShown[i] = int.MinValue;
                }
                // Rounds up to tenths so a nearly finished cooldown shows 0.1s and not 0.0s; e.g.
                // 2.34 seconds becomes 24, shown as 2.4s.
                int tenths = Mathf.CeilToInt(row.RemainingSeconds * 10f);
                if (tenths != cooldownTenthsShown[i])
                {
                    cooldownTenthsShown[i] = tenths;
                    cooldownTimes[i] = (tenths / 10f).ToString("0.0") + "s";
                }
                float length = i < durations.Length ? durations[i] : 0f;
                // The bar shows the remaining share of the duration and empties as the cooldown
                // runs out.
                cooldownFractions[i] = length > 0f ? Mathf.Clamp01(row.RemainingSeconds / length) : 1f;
            }
            // Slots past retained keep their old data but are not drawn.
            cooldownRows = retained;
        }

        /// <summary>
        /// Hides every row and resets every cache.
        /// </summary>
        internal void Clear()
        {
            hammerStateText = string.Empty;
            hammerStateFor = null;
            hammerAbilityFor = null;
            storedLightning01 = -1f;
            storedLightningText = string.Empty;
            storedLightningShown = int.MinValue;
            cooldownRows = 0;
            Array.Clear(cooldownIdShown, 0, cooldownIdShown.Length);
            ClearWorthiness();
            ClearCharge();
        }

        private void OnGUI()
        {
            if (config == null || !config.ShowAbilityHud.Value)
                return;
            // Counts rows with the same visibility tests the drawing uses; the detail row is only
            // non-empty while a throw charge is shown.
            int rows = (string.IsNullOrEmpty(hammerStateText) ? 0 : 1) +
                (worthiness01 >= 0f ? 1 : 0) +
                (storedLightning01 >= 0f ? 1 : 0) + (charge01 >= 0f ? 1 : 0) +
                (string.IsNullOrEmpty(chargeDetailText) ? 0 : 1) + cooldownRows;
            if (rows == 0)
                return;
            EnsureStyles();
            // Each bar adds 12 px, a 9 px bar plus 3 px of spacing; e.g. hammer state plus a throw
            // charge gives 3 rows and 1 bar, so 18 + 54 + 12 = 84 px.
            float barRows = (worthiness01 >= 0f ? 1 : 0) + (storedLightning01 >= 0f ? 1 : 0) +
                (charge01 >= 0f ? 1 : 0) + cooldownRows;
            float height = Padding * 2f + rows * RowHeight + barRows * 12f;
            ResolvePanelPosition(height, out float left, out float top);
            GUI.Box(new Rect(left, top, PanelWidth, height), GUIContent.none, panelStyle);
            float x = left + Padding;
            float width = PanelWidth - Padding * 2f;
            float y = top + Padding;

            if (!string.IsNullOrEmpty(hammerStateText))
            {
                GUI.Label(new Rect(x, y, width, RowHeight), hammerStateText, labelStyle);
                y += RowHeight;
            }
            if (worthiness01 >= 0f)
            {
                GUI.Label(new Rect(x, y, width, RowHeight), worthinessText, valueStyle);
                y += RowHeight;
                DrawBar(new Rect(x, y, width, BarHeight), worthiness01, WorthinessFill);
                y += 12f;
            }
            if (storedLightning01 >= 0f)
            {
                GUI.Label(new Rect(x, y, width, RowHeight), storedLightningText, valueStyle);
                y += RowHeight;
                DrawBar(new Rect(x, y, width, BarHeight), storedLightning01, StoredLightningFill);
                y += 12f;
            }
            if (charge01 >= 0f)
            {
                GUI.Label(new Rect(x, y, width, RowHeight), chargeText, valueStyle);
                y += RowHeight;
                if (!string.IsNullOrEmpty(chargeDetailText))
                {
                    GUI.Label(new Rect(x, y, width, RowHeight), chargeDetailText, valueStyle);
                    y += RowHeight;
                }
                Rect bar = new Rect(x, y, width, BarHeight);
                DrawBar(bar, charge01, ChargeFill);
                DrawStageMark(bar, chargeMarkA);
                DrawStageMark(bar, chargeMarkB);
                y += 12f;
            }
            for (int i = 0; i < cooldownRows; i++)
            {
                GUI.Label(new Rect(x, y, width, RowHeight), cooldownNames[i], valueStyle);
                // The name and the time share one rect, one aligned left and the other right.
                GUI.Label(new Rect(x, y, width, RowHeight), cooldownTimes[i], timeStyle);
                y += RowHeight;
                DrawBar(new Rect(x, y, width, BarHeight), cooldownFractions[i], CooldownFill);
                y += 12f;
            }
        }

        /// <summary>
        /// Starts at the fallback spot near the right edge, 26% down the screen. If the minimap is
        /// active, the panel's right edge lines up with the minimap's right edge and its top sits
        /// just below the minimap's lowest edge. Screen points count up from the bottom while GUI
        /// counts down from the top, hence Screen.height minus lowest.
        /// </summary>
        private void ResolvePanelPosition(float height, out float left, out float top)
        {
            left = Mathf.Max(0f, Screen.width - PanelWidth - FallbackRightMargin);
            top = Screen.height * FallbackTopFraction;
            RectTransform root = ResolveMinimapRoot();
            if (root != null && root.gameObject.activeInHierarchy)
            {
                root.GetWorldCorners(minimapCorners);
                // Screen-space overlay canvases need a null camera for WorldToScreenPoint; other
                // render modes use the canvas camera.
                Camera camera = minimapCanvas != null && minimapCanvas.renderMode != RenderMode.ScreenSpaceOverlay
                    ? minimapCanvas.worldCamera : null;
                float highest = float.MinValue;
                float lowest = float.MaxValue;
                for (int i = 0; i < minimapCorners.Length; i++)
                {
                    Vector2 screen = RectTransformUtility.WorldToScreenPoint(camera, minimapCorners[i]);
                    highest = Mathf.Max(highest, screen.x);
                    lowest = Mathf.Min(lowest, screen.y);
                }
                if (highest > float.MinValue && lowest < float.MaxValue)
                {
                    left = highest - PanelWidth;
                    top = Screen.height - lowest + MinimapGap;
                }
            }
            // The final clamp keeps the whole panel on screen, whichever position was chosen.
            left = Mathf.Clamp(left, 0f, Mathf.Max(0f, Screen.width - PanelWidth));
            top = Mathf.Clamp(top, 0f, Mathf.Max(0f, Screen.height - height));
        }

        private RectTransform ResolveMinimapRoot()
        {
            // The second test is Unity's destroyed-object check, so a destroyed minimap is
            // resolved again.
            if (minimapRoot != null && minimapRoot)
                return minimapRoot;
            Minimap map = Minimap.instance;
            object value = map != null && map && SmallMapRoot != null ? SmallMapRoot.GetValue(map) : null;
            // Accepts the field as a RectTransform, a GameObject or any other Component; anything
            // else gives no root.
            switch (value)
            {
                case RectTransform rect:
                    minimapRoot = rect;
                    break;
                case GameObject gameObject:
                    minimapRoot = gameObject.GetComponent<RectTransform>();
                    break;
                case Component component:
                    minimapRoot = component.GetComponent<RectTransform>();
                    break;
                default:
                    minimapRoot = null;
                    break;
            }
            minimapCanvas = minimapRoot != null ? minimapRoot.GetComponentInParent<Canvas>() : null;
            return minimapRoot;
        }

        /// <summary>
        /// Any tier not listed falls through to the overcharged label.
        /// </summary>
        private static string ThrowTierName(ThrowChargeTier tier)
        {
            switch (tier)
            {
                case ThrowChargeTier.Quick: return MjolnirPowerNames.Localize("$hud_mjolnir_tier_quick");
                case ThrowChargeTier.Charged: return MjolnirPowerNames.Localize("$hud_mjolnir_tier_charged");
                case ThrowChargeTier.Full: return MjolnirPowerNames.Localize("$hud_mjolnir_tier_full");
                default: return MjolnirPowerNames.Localize("$hud_mjolnir_tier_overcharged");
            }
        }

        /// <summary>
        /// Draws the background across the whole width, then the fill scaled by the clamped value,
        /// and restores GUI.color afterwards.
        /// </summary>
        private void DrawBar(Rect area, float normalized, Color color)
        {
            Texture2D texture = EnsureFill();
            Color previous = GUI.color;
            GUI.color = BarBackground;
            GUI.DrawTexture(area, texture);
            float width = Mathf.Clamp01(normalized) * area.width;
            if (width > 0f)
            {
                GUI.color = color;
                GUI.DrawTexture(new Rect(area.x, area.y, width, area.height), texture);
            }
            GUI.color = previous;
        }

        /// <summary>
        /// Skips marks at or past the ends, including the -1 hidden value.
        /// </summary>
        private void DrawStageMark(Rect area, float mark)
        {
            if (mark <= 0f || mark >= 1f)
                return;
            Color previous = GUI.color;
            GUI.color = StageMark;
            GUI.DrawTexture(new Rect(area.x + area.width * mark, area.y, 1f, area.height), EnsureFill());
            GUI.color = previous;
        }

        /// <summary>
        /// Built lazily because GUI.skin can only be used inside OnGUI.
        /// </summary>
        private void EnsureStyles()
        {
            if (panelStyle == null)
                panelStyle = new GUIStyle(GUI.skin.box) { padding = new RectOffset(0, 0, 0, 0) };
            if (labelStyle == null)
                labelStyle = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.MiddleLeft,
                    fontSize = 13,
                    fontStyle = FontStyle.Bold,
                    normal = { textColor = PanelText }
                };
            if (valueStyle == null)
                valueStyle = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.MiddleLeft,
                    fontSize = 12,
                    normal = { textColor = PanelText }
                };
            if (timeStyle == null)
                timeStyle = new GUIStyle(valueStyle) { alignment = TextAnchor.MiddleRight };
        }

        /// <summary>
        /// A 1x1 white texture tinted through GUI.color; HideAndDontSave keeps it out of the scene,
        /// and it is rebuilt if it has been destroyed.
        /// </summary>
        private Texture2D EnsureFill()
        {
            if (fill != null && fill)
                return fill;
            fill = new Texture2D(1, 1, TextureFormat.RGBA32, false)
            {
                name = "Jalledex_Mjolnir_HudFill",
                hideFlags = HideFlags.HideAndDontSave
            };
            fill.SetPixel(0, 0, Color.white);
            fill.Apply();
            return fill;
        }

        private void OnDestroy()
        {
            if (fill != null)
            {
                Destroy(fill);
                fill = null;
            }
        }
    }

    /// <summary>Held hammer and its selected ability, as localization tokens.</summary>
    internal readonly struct MjolnirHammerStateLabel
    {
        internal MjolnirHammerStateLabel(bool hasHammer, string hammerToken, string abilityToken)
        {
            HasHammer = hasHammer;
            HammerToken = hammerToken;
            AbilityToken = abilityToken;
        }

        internal bool HasHammer { get; }

        internal string HammerToken { get; }

        internal string AbilityToken { get; }
    }
}
