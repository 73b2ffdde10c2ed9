/*
 * Collects the hammer HUD's state from callers through its Set methods and draws it on every OnGUI
 * pass as one stacked panel of labelled rows and fill bars. Each Set method stores a 0–1 fill
 * value, or -1 to hide that section. It rebuilds its display string only when the rounded value or
 * the localization token it shows changes, so repeated calls with equal readings allocate no new
 * strings. OnGUI counts the visible rows and bars to size the panel, places it under the minimap's
 * right edge or at a fixed fallback spot, and draws the sections top to bottom in a fixed order.
 * The instance must come from Create, since every Set method dereferences the configuration that
 * Create assigns.
 */
using System;
using ValheimMjolnir.Configuration;
using ValheimMjolnir.Core.Gameplay;
using UnityEngine;

namespace ValheimMjolnir.Presentation;

internal sealed class MjolnirAbilityHudPresenter : MonoBehaviour
{
    /// <summary>
    /// Layout sizes in GUI pixels. Each meter takes BarHeight plus a 3-pixel gap, and both OnGUI's
    /// height formula and its drawing cursor rely on that.
    /// </summary>
    private const float PanelWidth = 250f;
    private const float RowHeight = 18f;
    private const float BarHeight = 9f;
    private const float Padding = 9f;

    // Positioning: hugs the minimap when it's visible (panel sits just below
    // it, right-aligned to it). Otherwise it falls back to a fixed spot near
    // the right edge of the screen.
    private const float MinimapGap = 8f;
    private const float FallbackRightMargin = 18f;
    private const float FallbackTopFraction = 0.26f;
    /// <summary>
    /// Caps the cooldown list. SetCooldowns drops anything past this limit, and the limit must not
    /// exceed the length of the cooldown arrays below.
    /// </summary>
    private const int MaximumCooldownRows = 5;

    private static readonly Color PanelText = new(0.78f, 0.9f, 1f, 1f);
    private static readonly Color BarBackground = new(0.05f, 0.07f, 0.1f, 0.75f);
    private static readonly Color StoredLightningFill = new(0.36f, 0.74f, 1f, 0.95f);
    private static readonly Color WorthinessFill = new(0.85f, 0.78f, 0.45f, 0.95f);
    private static readonly Color ChargeFill = new(1f, 0.86f, 0.45f, 0.95f);
    private static readonly Color StageMark = new(0.85f, 0.95f, 1f, 0.85f);
    private static readonly Color CooldownFill = new(0.5f, 0.56f, 0.66f, 0.9f);

    private MjolnirConfig? config;
    private GUIStyle? panelStyle;
    private GUIStyle? labelStyle;
    private GUIStyle? valueStyle;
    private GUIStyle? timeStyle;
    private Texture2D? fill;

    /// <summary>
    /// Cached display state. A fill value of -1 hides its section, and int.MinValue or an enum cast
    /// from -1 marks "nothing shown yet" so that the next Set call rebuilds its text.
    /// </summary>
    private string hammerStateText = string.Empty;
    /// <summary>
    /// The tokens last used to build hammerStateText. Comparing against them avoids relocalizing on
    /// every frame.
    /// </summary>
    private string? hammerStateFor;
    private string? hammerAbilityFor;
    private string storedLightningText = string.Empty;
    private float storedLightning01 = -1f;
    private int storedLightningShown = int.MinValue;
    private string? chargeLabelFor;
    private string? chargeStageFor;
    private string worthinessText = string.Empty;
    private float worthiness01 = -1f;
    private WorthinessTier worthinessTierShown = (WorthinessTier)(-1);
    private int worthinessShown = int.MinValue;
    private string chargeText = string.Empty;
    private string chargeDetailText = string.Empty;
    private float charge01 = -1f;
    /// <summary>
    /// Fractions along the charge bar where stage ticks are drawn. Values at or outside 0 and 1
    /// draw no tick.
    /// </summary>
    private float chargeMarkA = -1f;
    private float chargeMarkB = -1f;
    private int chargePercentShown = int.MinValue;
    private ThrowChargeTier throwTierShown = (ThrowChargeTier)(-1);
    private int throwRangeShown = int.MinValue;
    private int throwDamageHundredthsShown = int.MinValue;

    // The small-map root of the game's minimap, read by reflection.
    private static readonly System.Reflection.FieldInfo? SmallMapRoot = HarmonyLib.AccessTools.Field(typeof(Minimap), "m_smallRoot");

    /// <summary>
    /// Reused buffer for the minimap's four world corners, so positioning allocates nothing per
    /// frame.
    /// </summary>
    private readonly Vector3[] minimapCorners = new Vector3[4];
    // Invariant: rows beyond cooldownRows are stale; EVERY consumer must loop
    // to cooldownRows — the size-5 arrays exist only for allocation-free reuse.
    private readonly string[] cooldownNames = new string[MaximumCooldownRows];
    private readonly string[] cooldownTimes = new string[MaximumCooldownRows];
    private readonly string[] cooldownIdShown = new string[MaximumCooldownRows];
    private readonly int[] cooldownTenthsShown = new int[MaximumCooldownRows];
    private readonly float[] cooldownFractions = new float[MaximumCooldownRows];
    /// <summary>
    /// Cached minimap transform and its canvas, filled lazily by ResolveMinimapRoot.
    /// </summary>
    private RectTransform? minimapRoot;
    private Canvas? minimapCanvas;
    private int cooldownRows;

    /// <summary>
    /// Builds a host object that DontDestroyOnLoad keeps across scene loads, and injects the
    /// settings before any Set call can dereference them.
    /// </summary>
    internal static MjolnirAbilityHudPresenter Create(MjolnirConfig settings)
    {
        var gameObject = new GameObject("Jalledex_Mjolnir_AbilityHud");
        DontDestroyOnLoad(gameObject);
        var presenter = gameObject.AddComponent<MjolnirAbilityHudPresenter>();
        presenter.config = settings;
        return presenter;
    }

    internal void SetHammerState(MjolnirHammerStateLabel label)
    {
        // Hiding also forgets both tokens, so the string is rebuilt from scratch when the hammer
        // is shown again.
        if (!config!.ShowHammerStateIndicator.Value || !label.HasHammer)
        {
            hammerStateText = string.Empty;
            hammerStateFor = null;
            hammerAbilityFor = null;
            return;
        }
        // Rebuilds only when either token changes or the text is empty. A hammer token plus an
        // ability token yields "hammer  ·  ability", while an empty ability token yields the
        // hammer name alone.
        if (hammerStateFor != label.HammerToken || hammerAbilityFor != label.AbilityToken
            || string.IsNullOrEmpty(hammerStateText))
        {
            hammerStateFor = label.HammerToken;
            hammerAbilityFor = label.AbilityToken;
            string hammer = MjolnirPowerNames.Localize(label.HammerToken);
            hammerStateText = string.IsNullOrEmpty(label.AbilityToken)
                ? hammer
                : hammer + "  ·  " + MjolnirPowerNames.Localize(label.AbilityToken);
        }
    }

    internal void SetWorthiness(bool hasHammer, float level)
    {
        // The tier is computed before the visibility check because the ThorApproved tier hides the
        // row entirely, as if the option were off.
        WorthinessTier tier = WorthinessTierPolicy.FromLevel(level);
        if (!config!.ShowWorthiness.Value || !hasHammer || tier == WorthinessTier.ThorApproved)
        {
            ClearWorthiness();
            return;
        }
        // The bar fill comes from the tier policy, but the text rounds the level. A level of 12.6
        // shows 13, and a move from 12.6 to 12.8 keeps the cached string.
        worthiness01 = WorthinessTierPolicy.ProgressToNext(level);
        int rounded = Mathf.RoundToInt(level);
        if (tier != worthinessTierShown || rounded != worthinessShown)
        {
            worthinessTierShown = tier;
            worthinessShown = rounded;
            // The next threshold is formatted with no decimals.
            worthinessText = MjolnirPowerNames.Localize(MjolnirPowerNames.TierToken(tier)) + "  " + rounded + " / "
                + string.Format("{0:0}", WorthinessTierPolicy.NextThreshold(tier));
        }
    }

    private void ClearWorthiness()
    {
        worthiness01 = -1f;
        worthinessText = string.Empty;
        worthinessTierShown = (WorthinessTier)(-1);
        worthinessShown = int.MinValue;
    }

    internal void SetStoredLightning(float charge, float cap)
    {
        // A cap of zero or less hides the meter, which also keeps the division below from dividing
        // by zero.
        if (!config!.ShowStoredLightningMeter.Value || cap <= 0f)
        {
            storedLightning01 = -1f;
            storedLightningText = string.Empty;
            storedLightningShown = int.MinValue;
            return;
        }
        // Charge 37.4 with cap 100 fills 0.374 of the bar and shows "37 / 100". A charge above the
        // cap fills the bar fully but still prints its true number.
        storedLightning01 = Mathf.Clamp01(charge / cap);
        int rounded = Mathf.RoundToInt(charge);
        if (rounded != storedLightningShown)
        {
            storedLightningShown = rounded;
            storedLightningText = MjolnirPowerNames.Localize("$hud_mjolnir_stored_lightning") + "  "
                + rounded + " / " + cap.ToString("0");
        }
    }

    internal void SetCharge(string labelToken, string? stageToken, float normalized, float markA, float markB)
    {
        // A negative normalized value is how the caller hides this meter.
        if (!config!.ShowAbilityChargeMeter.Value || normalized < 0f)
        {
            ClearCharge();
            return;
        }
        charge01 = Mathf.Clamp01(normalized);
        chargeMarkA = markA;
        chargeMarkB = markB;
        int percent = Mathf.RoundToInt(charge01 * 100f);
        // When a stage token is present the percentage is not part of the text, so a percent
        // change alone triggers a rebuild only without a stage. For example, 0.456 with no stage
        // shows "name  46%".
        if (chargeLabelFor != labelToken || chargeStageFor != stageToken ||
            (string.IsNullOrEmpty(stageToken) && percent != chargePercentShown))
        {
            chargeLabelFor = labelToken;
            chargeStageFor = stageToken;
            chargePercentShown = percent;
            // Clearing the detail text and the throw tier here means a later SetThrowCharge always
            // rebuilds, and the detail row disappears while an ability charge is shown.
            chargeDetailText = string.Empty;
            throwTierShown = (ThrowChargeTier)(-1);
            string name = MjolnirPowerNames.Localize(labelToken);
            chargeText = string.IsNullOrEmpty(stageToken)
                ? name + "  " + percent + "%"
                : name + "  ·  " + MjolnirPowerNames.Localize(stageToken);
        }
    }

    internal void SetThrowCharge(ThrowProfile profile)
    {
        if (!config!.ShowChargeHud.Value)
        {
            ClearCharge();
            return;
        }
        charge01 = Mathf.Clamp01(profile.NormalizedCharge);
        // Throw charges always use fixed stage ticks at 20% and 95% of the bar.
        chargeMarkA = 0.2f;
        chargeMarkB = 0.95f;
        int percent = Mathf.RoundToInt(charge01 * 100f);
        int rangeRounded = Mathf.RoundToInt(profile.Range);
        // The multiplier is compared in hundredths, so changes below 0.01 do not rebuild the text.
        // A multiplier of 1.234 becomes 123 and prints as "x1.23".
        int damageRounded = Mathf.RoundToInt(profile.DamageMultiplier * 100f);
        if (profile.Tier != throwTierShown || percent != chargePercentShown
            || rangeRounded != throwRangeShown || damageRounded != throwDamageHundredthsShown)
        {
            // Nulling the ability tokens forces the next SetCharge call to rebuild its text
            // instead of reusing this throw text.
            chargeLabelFor = null;
            chargeStageFor = null;
            chargePercentShown = percent;
            throwTierShown = profile.Tier;
            throwRangeShown = rangeRounded;
            throwDamageHundredthsShown = damageRounded;
            chargeText = MjolnirPowerNames.Localize("$hud_mjolnir_power_throw") + "  ·  " + ThrowTierName(profile.Tier);
            chargeDetailText = percent + "%  ·  " + rangeRounded + " m  "
                + "·  x" + (damageRounded / 100f).ToString("0.00");
        }
    }

    /// <summary>
    /// Restores every sentinel so that any later Set call rebuilds its strings.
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
    /// Reads rows and durations without keeping them. Names, times and fractions are copied into
    /// the per-slot arrays.
    /// </summary>
    internal void SetCooldowns(CooldownReading[] rows, int count, float[] durations)
    {
        if (!config!.ShowCooldownIndicators.Value)
        {
            cooldownRows = 0;
            // Forgetting the shown ids makes the names relocalize when the indicators are turned
            // back on.
            Array.Clear(cooldownIdShown, 0, cooldownIdShown.Length);
            return;
        }
        int shown = Math.Min(Math.Min(count, rows.Length), MaximumCooldownRows);
        for (int i = 0; i < shown; i++)
        {
            CooldownReading row = rows[i];
            // A new ability in a slot relocalizes its name and resets the tenths, so its time
            // string is rebuilt too.
            if (cooldownIdShown[i] != row.AbilityId)
            {
                cooldownIdShown[i] = row.AbilityId;
                cooldownNames[i] = MjolnirPowerNames.Localize(MjolnirPowerNames.Token(row.AbilityId));
                cooldownTenthsShown[i] = int.MinValue;
            }
            // Rounding up in tenths means a small remaining time never reads as zero. For example,
            // 2.34 seconds gives 24 tenths and "2.4s".
            int tenths = Mathf.CeilToInt(row.RemainingSeconds * 10f);
            if (tenths != cooldownTenthsShown[i])
            {
                cooldownTenthsShown[i] = tenths;
                cooldownTimes[i] = (tenths / 10f).ToString("0.0") + "s";
            }
            // durations is read in parallel with rows. A missing or non-positive duration draws a
            // full bar.
            float total = i < durations.Length ? durations[i] : 0f;
            cooldownFractions[i] = total > 0f ? Mathf.Clamp01(row.RemainingSeconds / total) : 1f;
        }
        // Assigned after the loop so that OnGUI never reads more slots than this call filled.
        cooldownRows = shown;
    }

    /// <summary>
    /// Hides every section and resets every cache, after which OnGUI draws nothing until a Set call
    /// supplies data.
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
        // The legacy HUD is placed using this panel's layout. Its x is the panel's right edge, and
        // its y sits MinimapGap below the panel, or at the panel's top when the panel is hidden or
        // empty.
        if (config is not null && (StormLegacyHud.Enabled || StormLegacyHud.GrootEnabled))
        {
            int storedRows = (string.IsNullOrEmpty(hammerStateText) ? 0 : 1) +
                (worthiness01 >= 0f ? 1 : 0) +
                (storedLightning01 >= 0f ? 1 : 0) +
                (charge01 >= 0f ? 1 : 0) +
                (string.IsNullOrEmpty(chargeDetailText) ? 0 : 1) +
                cooldownRows;
            int storedMeters = (worthiness01 >= 0f ? 1 : 0) +
                (storedLightning01 >= 0f ? 1 : 0) +
                (charge01 >= 0f ? 1 : 0) +
                cooldownRows;
            float storedHeight = config.ShowAbilityHud.Value && storedRows > 0
                ? Padding * 2f + storedRows * RowHeight + storedMeters * (BarHeight + 3f)
                : 0f;
            ResolvePanelPosition(storedHeight, out float storedLeft, out float storedTop);
            StormLegacyHud.Draw(storedLeft + PanelWidth, storedTop + (storedHeight > 0f ? storedHeight + MinimapGap : 0f));
        }
        if (config is null || !config.ShowAbilityHud.Value)
        {
            return;
        }
        int rows = (string.IsNullOrEmpty(hammerStateText) ? 0 : 1) +
            (worthiness01 >= 0f ? 1 : 0) +
            (storedLightning01 >= 0f ? 1 : 0) +
            (charge01 >= 0f ? 1 : 0) +
            (string.IsNullOrEmpty(chargeDetailText) ? 0 : 1) +
            cooldownRows;
        if (rows == 0)
        {
            return;
        }
        EnsureStyles();
        int meters = (worthiness01 >= 0f ? 1 : 0) +
            (storedLightning01 >= 0f ? 1 : 0) +
            (charge01 >= 0f ? 1 : 0) +
            cooldownRows;
        // Each text row is RowHeight, and each meter adds a bar plus a 3-pixel gap. A hammer row,
        // a charge meter without detail and two cooldowns give 4 rows and 3 meters: 18 + 72 + 36 =
        // 126 pixels.
        float height = Padding * 2f + rows * RowHeight + meters * (BarHeight + 3f);
        ResolvePanelPosition(height, out float left, out float top);
        // The sections below follow the same order as the row count and advance cursor by exactly
        // the heights counted above.
        GUI.Box(new Rect(left, top, PanelWidth, height), GUIContent.none, panelStyle);

        float inner = left + Padding;
        float innerWidth = PanelWidth - Padding * 2f;
        float cursor = top + Padding;
        if (!string.IsNullOrEmpty(hammerStateText))
        {
            GUI.Label(new Rect(inner, cursor, innerWidth, RowHeight), hammerStateText, labelStyle);
            cursor += RowHeight;
        }
        if (worthiness01 >= 0f)
        {
            GUI.Label(new Rect(inner, cursor, innerWidth, RowHeight), worthinessText, valueStyle);
            cursor += RowHeight;
            DrawBar(new Rect(inner, cursor, innerWidth, BarHeight), worthiness01, WorthinessFill);
            cursor += BarHeight + 3f;
        }
        if (storedLightning01 >= 0f)
        {
            GUI.Label(new Rect(inner, cursor, innerWidth, RowHeight), storedLightningText, valueStyle);
            cursor += RowHeight;
            DrawBar(new Rect(inner, cursor, innerWidth, BarHeight), storedLightning01, StoredLightningFill);
            cursor += BarHeight + 3f;
        }
        if (charge01 >= 0f)
        {
            GUI.Label(new Rect(inner, cursor, innerWidth, RowHeight), chargeText, valueStyle);
            cursor += RowHeight;
            if (!string.IsNullOrEmpty(chargeDetailText))
            {
                GUI.Label(new Rect(inner, cursor, innerWidth, RowHeight), chargeDetailText, valueStyle);
                cursor += RowHeight;
            }
            Rect chargeArea = new(inner, cursor, innerWidth, BarHeight);
            DrawBar(chargeArea, charge01, ChargeFill);
            // Ticks are drawn after the fill so they stay visible on top of it.
            DrawStageMark(chargeArea, chargeMarkA);
            DrawStageMark(chargeArea, chargeMarkB);
            cursor += BarHeight + 3f;
        }
        for (int i = 0; i < cooldownRows; i++)
        {
            GUI.Label(new Rect(inner, cursor, innerWidth, RowHeight), cooldownNames[i], valueStyle);
            // Both labels share one rect, with the name aligned left and the time aligned right.
            GUI.Label(new Rect(inner, cursor, innerWidth, RowHeight), cooldownTimes[i], timeStyle);
            cursor += RowHeight;
            DrawBar(new Rect(inner, cursor, innerWidth, BarHeight), cooldownFractions[i], CooldownFill);
            cursor += BarHeight + 3f;
        }
    }

    private void ResolvePanelPosition(float height, out float left, out float top)
    {
        // Fallback anchor. On a 1920×1080 screen it gives a left of 1652 and a top of 280.8.
        left = Mathf.Max(0f, Screen.width - PanelWidth - FallbackRightMargin);
        top = Screen.height * FallbackTopFraction;

        RectTransform? root = ResolveMinimapRoot();
        if (root != null && root.gameObject.activeInHierarchy)
        {
            root.GetWorldCorners(minimapCorners);
            // An overlay canvas needs a null camera for the world-to-screen conversion, while
            // other render modes use the canvas's camera.
            Camera? cam = minimapCanvas != null && minimapCanvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? minimapCanvas.worldCamera : null;
            float rightEdge = float.MinValue;
            float bottom = float.MaxValue;
            for (int i = 0; i < minimapCorners.Length; i++)
            {
                Vector2 screen = RectTransformUtility.WorldToScreenPoint(cam, minimapCorners[i]);
                rightEdge = Mathf.Max(rightEdge, screen.x);
                bottom = Mathf.Min(bottom, screen.y);
            }
            if (rightEdge > float.MinValue && bottom < float.MaxValue)
            {
                left = rightEdge - PanelWidth;
                // Screen points have their origin at the bottom left while GUI rects use the top
                // left, so the minimap's lowest edge is flipped with Screen.height before the gap
                // is added.
                top = Screen.height - bottom + MinimapGap;
            }
        }

        // Clamping keeps the whole panel on screen, including when the minimap sits near the
        // bottom.
        left = Mathf.Clamp(left, 0f, Mathf.Max(0f, Screen.width - PanelWidth));
        top = Mathf.Clamp(top, 0f, Mathf.Max(0f, Screen.height - height));
    }

    private RectTransform? ResolveMinimapRoot()
    {
        // Uses Unity's destroyed-object check, so a minimap destroyed by a scene change is looked
        // up again.
        if (minimapRoot != null && minimapRoot)
        {
            return minimapRoot;
        }
        Minimap? map = Minimap.instance;
        // The private field may hold a RectTransform, a GameObject or another component. Each is
        // turned into a RectTransform, or null when none matches.
        object? node = map != null && map && SmallMapRoot != null ? SmallMapRoot.GetValue(map) : null;
        minimapRoot = node is RectTransform rect ? rect
            : node is GameObject go ? go.GetComponent<RectTransform>()
            : node is Component comp ? comp.GetComponent<RectTransform>()
            : null;
        minimapCanvas = minimapRoot != null ? minimapRoot.GetComponentInParent<Canvas>() : null;
        return minimapRoot;
    }

    private static string ThrowTierName(ThrowChargeTier tier)
    {
        // Any tier other than the three listed, including unknown values, is named as overcharged.
        string token = tier switch
        {
            ThrowChargeTier.QuickThrow => "$hud_mjolnir_tier_quick",
            ThrowChargeTier.ChargedThrow => "$hud_mjolnir_tier_charged",
            ThrowChargeTier.FullPowerThrow => "$hud_mjolnir_tier_full",
            _ => "$hud_mjolnir_tier_overcharged",
        };
        return MjolnirPowerNames.Localize(token);
    }

    private void DrawBar(Rect area, float normalized, Color color)
    {
        Texture2D ramp = EnsureFill();
        // GUI.color is a global tint for everything drawn afterwards, so it is saved here and
        // restored at the end.
        Color previous = GUI.color;
        GUI.color = BarBackground;
        // The white texture is tinted with the background colour across the whole area, then with
        // the fill colour over the clamped fraction.
        GUI.DrawTexture(area, ramp);
        float width = Mathf.Clamp01(normalized) * area.width;
        if (width > 0f)
        {
            GUI.color = color;
            GUI.DrawTexture(new Rect(area.x, area.y, width, area.height), ramp);
        }
        GUI.color = previous;
    }

    private void DrawStageMark(Rect area, float mark)
    {
        // Rejecting marks at or beyond the ends hides the -1 sentinel and keeps ticks off the
        // bar's edges.
        if (mark <= 0f || mark >= 1f)
        {
            return;
        }
        Color previous = GUI.color;
        GUI.color = StageMark;
        GUI.DrawTexture(new Rect(area.x + area.width * mark, area.y, 1f, area.height), EnsureFill());
        GUI.color = previous;
    }

    private void EnsureStyles()
    {
        // Created lazily on the first draw because GUI.skin can only be read during OnGUI.
        // timeStyle copies valueStyle, so it must be created after it.
        panelStyle ??= new GUIStyle(GUI.skin.box) { padding = new RectOffset(0, 0, 0, 0) };
        labelStyle ??= new GUIStyle(GUI.skin.label)
        {
            alignment = TextAnchor.MiddleLeft,
            fontSize = 13,
            fontStyle = FontStyle.Bold,
            normal = { textColor = PanelText },
        };
        valueStyle ??= new GUIStyle(GUI.skin.label)
        {
            alignment = TextAnchor.MiddleLeft,
            fontSize = 12,
            normal = { textColor = PanelText },
        };
        timeStyle ??= new GUIStyle(valueStyle) { alignment = TextAnchor.MiddleRight };
    }

    private Texture2D EnsureFill()
    {
        // Recreated if Unity has destroyed the texture.
        if (fill != null && fill)
        {
            return fill;
        }
        // A single white pixel, tinted through GUI.color, serves every bar and tick.
        // HideAndDontSave keeps it out of the hierarchy and alive across scene loads, so OnDestroy
        // has to destroy it explicitly.
        fill = new Texture2D(1, 1, TextureFormat.RGBA32, false)
        {
            name = "Jalledex_Mjolnir_HudFill",
            hideFlags = HideFlags.HideAndDontSave,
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
