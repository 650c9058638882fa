/*
 * Builds the weapon editor's settings controls and applies a dark colour scheme to everything
 * under editorCanvas. ApplyDarkTheme recolours each Image, Text, Button and InputField by its
 * GameObject name and attached components. It skips palette swatches and list rows that manage
 * their own colours, and finishes with ApplyDarkUiOutlines. CreateSettingsPanel places every tab's
 * controls under one parent, and their edit listeners set flags such as overrideMeleeForce,
 * applyProjectileSettings and applyEffectColor only while isPopulatingSettings is false, so values
 * filled in by code do not count as user edits. HookSettingsDraftAutosave skips null fields, so it
 * only hooks fields that already exist when it runs.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public partial class WeaponEditor : BaseUnityPlugin {
    /// <summary>
    /// Colours are worked out from names and components, not from current colours, so running this
    /// again after a UI rebuild gives the same result. The only exception is the swatches, which
    /// are never touched.
    /// </summary>
    private void ApplyDarkTheme() {
        // Before the canvas exists there is nothing to theme, so this returns without doing
        // anything.
        if (editorCanvas == null) return;

        // These are shared palette values. text and muted are used only for InputField text and
        // placeholders, because every other label is set to white further down.
        Color text = new Color(0.91f, 0.93f, 0.96f, 1f);
        Color muted = new Color(0.68f, 0.72f, 0.78f, 1f);
        Color panel = new Color(0.025f, 0.030f, 0.04f, 1f);
        Color deepPanel = new Color(0.018f, 0.022f, 0.03f, 1f);
        Color input = new Color(0.010f, 0.014f, 0.021f, 1f);
        Color buttonColor = new Color(0.070f, 0.082f, 0.102f, 1f);
        Color rowA = new Color(0.047f, 0.057f, 0.073f, 1f);
        Color selected = new Color(0.075f, 0.205f, 0.315f, 1f);
        Color border = new Color(0.006f, 0.008f, 0.013f, 0.98f);

        // Passing true includes inactive objects, so hidden tabs and closed picker windows are
        // themed as well and look right when they are shown later.
        Image[] images = editorCanvas.GetComponentsInChildren<Image>(true);
        foreach (Image image in images) {
            if (image == null) continue;
            string id = image.gameObject.name;
            // Swatches are matched by name prefix (the palette chips) or by exact name (the single
            // active-colour swatches), and they keep whatever colour was last assigned to them.
            bool isPaletteSwatch = id.StartsWith("EffectPaletteColor_", StringComparison.Ordinal) ||
                                   id.StartsWith("ProjectilePaletteColor_", StringComparison.Ordinal) ||
                                   id.StartsWith("MaterialChoice_Palette_", StringComparison.Ordinal) ||
                                   id == "EffectPaletteSwatch" || id == "PaletteSwatch" || id == "EffectColorSwatch" ||
                                   id == "ProjectileColorSwatch" || id == "ProjectilePaletteSwatch" || id == "ColorPickerSwatch";
            // Only the three active-colour swatches get rounded corners here. Palette chips are
            // skipped entirely, with no recolour and no rounding.
            if (isPaletteSwatch) {
                // The active colour must remain the selected swatch; the
                // neutral dark theme pass should not overwrite it.
                if (id == "EffectColorSwatch" || id == "ProjectileColorSwatch" || id == "ColorPickerSwatch") ApplyRoundedCorners(image);
                continue;
            }
            // The first matching branch wins, so order matters. For example, a "SettingsBackdrop"
            // is caught by the Backdrop suffix before any Panel check, and an object whose name
            // contains "Panel" but has a Button is coloured as a button because the component
            // checks come before the substring check.
            if (id == "LeftPanelBG" || id == "EditorCanvasBackground") image.color = new Color(0.008f, 0.011f, 0.017f, 1f);
            else if (id.EndsWith("Backdrop", StringComparison.Ordinal)) image.color = new Color(0.003f, 0.005f, 0.009f, 0.88f);
            else if (id == "WeaponSettingsPanel" || id == "TransformExplorerPanel" || id == "ColorPickerWindow" || id == "EffectColorPickerPanel" || id == "ProjectileColorPickerPanel" || id == "ProjectilePickerPanel" || id == "PrefabPickerPanel" || id == "ModelPartPickerPanel") image.color = panel;
            else if (id == "WeaponListPanel") image.color = deepPanel;
            else if (id.StartsWith("ExplorerRow_", StringComparison.Ordinal) || id.StartsWith("WeaponItem_", StringComparison.Ordinal)) {
                // List rows carry their own alternating zebra color. Do not
                // let the generic dark-theme pass overwrite them during APPLY
                // or WEAPONS refresh, or every weapon appears as one flat
                // highlight and the individual rows become hard to scan.
            }
            else if (id == "Viewport" || id == "ColorPickerPartsViewport" || id == "PrefabPickerViewport" || id == "ModelPartPickerViewport" || id == "ProjectilePickerViewport" || id == "ProjectilePickerContent" || id == "ColorPickerPartsContent" || id == "TransformExplorerListFrame" || id == "TransformExplorerScroll") image.color = new Color(0.014f, 0.018f, 0.025f, 1f);
            else if (id == "WeaponListScrollbar") image.color = new Color(0.025f, 0.032f, 0.044f, 1f);
            else if (id == "Handle") image.color = new Color(0.22f, 0.27f, 0.34f, 1f);
            else if (id == "Fill") image.color = selected;
            // Keep the explorer's red delete button intact during theme passes.
            else if (id == "TransformDeletePart") image.color = new Color(0.300f, 0.075f, 0.085f, 1f);
            // Material/model/prefab cells keep their alternating row colour.
            else if (id.StartsWith("MaterialChoice_", StringComparison.Ordinal) || id.StartsWith("ModelPartChoice_", StringComparison.Ordinal) || id.StartsWith("PrefabChoice_", StringComparison.Ordinal)) image.color = image.transform.GetSiblingIndex() % 2 == 0 ? rowA : new Color(0.10f, 0.125f, 0.16f, 1f);
            else if (image.gameObject.GetComponent<InputField>() != null) image.color = input;
            else if (image.gameObject.GetComponent<Slider>() != null) image.color = new Color(0.055f, 0.070f, 0.090f, 1f);
            else if (image.gameObject.GetComponent<Button>() != null) image.color = buttonColor;
            else if (id.IndexOf("Panel", StringComparison.OrdinalIgnoreCase) >= 0 || id.IndexOf("Window", StringComparison.OrdinalIgnoreCase) >= 0) image.color = panel;
            else if (id == "WeaponPreviewBorder") image.color = border;
            else image.color = new Color(0.035f, 0.043f, 0.058f, 1f);

            // Keep the rounded corners after every theme pass.
            if (ShouldUseRoundedCorners(id) || image.gameObject.GetComponent<Button>() != null ||
                image.gameObject.GetComponent<InputField>() != null ||
                image.gameObject.GetComponent<Slider>() != null)
                ApplyRoundedCorners(image);
        }

        // Every label is forced to white except the X, Y and Z transform headers, which get red,
        // green and blue tints. InputField text and placeholders are overridden again by the loop
        // after the buttons, so that loop has to stay after this one.
        Text[] texts = editorCanvas.GetComponentsInChildren<Text>(true);
        foreach (Text label in texts) {
            if (label == null) continue;
            if (label.gameObject.name == "TransformXHeader") label.color = new Color(0.95f, 0.43f, 0.40f, 1f);
            else if (label.gameObject.name == "TransformYHeader") label.color = new Color(0.42f, 0.82f, 0.50f, 1f);
            else if (label.gameObject.name == "TransformZHeader") label.color = new Color(0.42f, 0.63f, 1f, 1f);
            else label.color = Color.white;
        }

        // Runs after the Image pass. For most buttons it sets the image colour again and also sets
        // the hover, press, select and disabled states, so interaction does not flash the default
        // Unity colours.
        Button[] buttons = editorCanvas.GetComponentsInChildren<Button>(true);
        foreach (Button button in buttons) {
            if (button == null) continue;
            // Palette chips own their display colour. Applying the generic
            // dark button palette would wash the colour back out when a new
            // UI refresh occurs, so preserve each chip's original colours.
            string buttonName = button.gameObject.name;
            // Palette chips are left untouched: no ColorBlock change, no image colour and no
            // rounding.
            if (buttonName.StartsWith("EffectPaletteColor_", StringComparison.Ordinal) ||
                buttonName.StartsWith("ProjectilePaletteColor_", StringComparison.Ordinal) ||
                buttonName.StartsWith("MaterialChoice_Palette_", StringComparison.Ordinal)) continue;
            // List rows alternate their own background.
            if (buttonName.StartsWith("ExplorerRow_", StringComparison.Ordinal) || buttonName.StartsWith("WeaponItem_", StringComparison.Ordinal)) continue;
            Image buttonImage = button.GetComponent<Image>();
            // Picker choices keep the row alternation as their normal colour.
            bool passivePickerChoice = buttonName.StartsWith("MaterialChoice_", StringComparison.Ordinal) || buttonName.StartsWith("ModelPartChoice_", StringComparison.Ordinal) || buttonName.StartsWith("PrefabChoice_", StringComparison.Ordinal) || buttonName.StartsWith("ProjectileChoice_", StringComparison.Ordinal);
            // ColorBlock is a struct, so the copy is edited and then assigned back to
            // button.colors. Changing fields of button.colors directly would not reach the button.
            ColorBlock buttonColors = button.colors;
            buttonColors.normalColor = passivePickerChoice ? rowA : buttonColor;
            buttonColors.highlightedColor = new Color(0.105f, 0.125f, 0.155f, 1f);
            buttonColors.pressedColor = selected;
            buttonColors.selectedColor = new Color(0.075f, 0.190f, 0.285f, 1f);
            buttonColors.disabledColor = new Color(0.035f, 0.040f, 0.050f, 0.75f);
            // The delete button replaces all five dark states with red shades, so it stays
            // distinct when hovered, pressed or disabled.
            if (buttonName == "TransformDeletePart") {
                buttonColors.normalColor = new Color(0.300f, 0.075f, 0.085f, 1f);
                buttonColors.highlightedColor = new Color(0.430f, 0.100f, 0.120f, 1f);
                buttonColors.pressedColor = new Color(0.200f, 0.045f, 0.055f, 1f);
                buttonColors.selectedColor = new Color(0.350f, 0.075f, 0.090f, 1f);
                buttonColors.disabledColor = new Color(0.100f, 0.055f, 0.060f, 0.70f);
            }
            button.colors = buttonColors;
            // Only plain buttons have their image reset to buttonColor. The delete button and
            // picker choices keep the image colour set in the Image pass (red, or the
            // sibling-parity row colour).
            if (buttonImage != null && buttonName != "TransformDeletePart" && !buttonName.StartsWith("WeaponItem_", StringComparison.Ordinal) && !buttonName.StartsWith("MaterialChoice_", StringComparison.Ordinal) && !buttonName.StartsWith("ModelPartChoice_", StringComparison.Ordinal) && !buttonName.StartsWith("PrefabChoice_", StringComparison.Ordinal) && !buttonName.StartsWith("ProjectileChoice_", StringComparison.Ordinal)) buttonImage.color = buttonColor;
            // Every button that gets this far is rounded, including picker choices and the delete
            // button.
            if (buttonImage != null) ApplyRoundedCorners(buttonImage);
        }

        // Runs after the Text pass so input text gets the near-white text colour and placeholders
        // the muted grey, rather than the white set just above.
        InputField[] fields = editorCanvas.GetComponentsInChildren<InputField>(true);
        foreach (InputField field in fields) {
            if (field == null) continue;
            Image fieldImage = field.GetComponent<Image>();
            // An input's own Image is recoloured even if the Image pass already handled it, so
            // inputs look the same whatever their name matched there.
            if (fieldImage != null) { fieldImage.color = input; ApplyRoundedCorners(fieldImage); }
            if (field.textComponent != null) field.textComponent.color = text;
            Text placeholder = field.placeholder as Text;
            if (placeholder != null) placeholder.color = muted;
        }

        // Outlines are added last, after every colour is final.
        ApplyDarkUiOutlines();
    }

    /// <summary>
    /// Every tab's controls are created under the same parent, and many share positions. Anchor y
    /// 0.515 is used by the hex row, Damage, the Projectile label and Position X, and both
    /// original-behaviour toggles sit at (0.455, 0.305). Only switching tabs keeps them from
    /// showing on top of each other.
    /// </summary>
    private void CreateSettingsPanel(Transform parent) {
        // The panel covers 27.5% to 57.5% of the parent's width and 2.5% to 63.5% of its height,
        // with zero offsets.
        CreatePanel(parent, "WeaponSettingsPanel", new Vector2(0.275f, 0.025f), new Vector2(0.575f, 0.635f), Vector2.zero, Vector2.zero, new Color(0.018f, 0.022f, 0.03f, 1f));

        // Keep one settings group visible at a time.
        // Put the tabs on their own top row above the settings area.
        CreateButton(parent, "TabStats", "STATS", new Vector2(0.305f, 0.602f), new Vector2(43f, 27f), () => { SetSettingsTab("STATS"); });
        // The COLOR tab switches the group and also opens the colour picker straight away.
        CreateButton(parent, "TabColor", "COLOR", new Vector2(0.355f, 0.602f), new Vector2(43f, 27f), () => {
            SetSettingsTab("COLOR");
            OpenColorPicker();
        });
        CreateButton(parent, "TabFX", "FX", new Vector2(0.405f, 0.602f), new Vector2(43f, 27f), () => { SetSettingsTab("FX"); });
        CreateButton(parent, "TabSkill", "SKILL", new Vector2(0.455f, 0.602f), new Vector2(43f, 27f), () => { SetSettingsTab("SKILL"); });
        CreateButton(parent, "TabShot", "SHOT", new Vector2(0.505f, 0.602f), new Vector2(43f, 27f), () => { SetSettingsTab("SHOT"); });
        CreateButton(parent, "TabGrip", "GRIP", new Vector2(0.555f, 0.602f), new Vector2(43f, 27f), () => { SetSettingsTab("GRIP"); });

        // Each tab's child named "Label" is looked up and set to font size 12. A tab or label that
        // is not found is skipped.
        var settingsTabs = new string[] { "TabStats", "TabColor", "TabFX", "TabSkill", "TabShot", "TabGrip" };
        foreach (string tabName in settingsTabs) {
            Transform tab = parent.Find(tabName);
            Transform tabLabel = tab != null ? tab.Find("Label") : null;
            Text tabLabelText = tabLabel != null ? tabLabel.GetComponent<Text>() : null;
            if (tabLabelText != null) tabLabelText.fontSize = 12;
        }

        // The hex row exists but stays hidden; the colour picker replaces it.
        colorHexInput = CreateSettingRow(parent, "ColorHex", "Color #", 0.515f, "FFFFFF");
        if (colorHexInput != null) colorHexInput.gameObject.SetActive(false);
        Transform colorHexLabel = parent.Find("ColorHexLabel");
        if (colorHexLabel != null) colorHexLabel.gameObject.SetActive(false);
        CreateLabel(parent, "ColorPickerHint", "Pick a model part and tune its color.", new Vector2(0.425f, 0.485f), new Vector2(0.425f, 0.485f), Vector2.zero, new Vector2(250f, 58f), 13, new Color(0.25f,0.27f,0.29f), TextAnchor.MiddleCenter);

        // Persisted stat editors first; cosmetic size/scale controls follow.
        damageInput = CreateSettingRow(parent, "Damage", "Damage", 0.515f, "80");
        cooldownInput = CreateSettingRow(parent, "Cooldown", "Cooldown", 0.477f, "1");
        meleeForceInput = CreateSettingRow(parent, "MeleeForce", "Force", 0.439f, "100");
        // Mark the force as overridden only after the user edits it, not
        // when the panel fills it in for a newly selected weapon.
        if (meleeForceInput != null) {
            // Filling the panel for a newly selected weapon runs with isPopulatingSettings set, so
            // only real typing sets overrideMeleeForce.
            meleeForceInput.onValueChanged.AddListener((string ignored) => {
                if (!isPopulatingSettings) overrideMeleeForce = true;
            });
        }
        projectileDamageInput = CreateSettingRow(parent, "ProjectileDamage", "Shot Dmg", 0.401f, "80");
        projectileSpeedInput = CreateSettingRow(parent, "ProjectileSpeed", "Shot Speed", 0.363f, "30");
        projectileGravityInput = CreateSettingRow(parent, "ProjectileGravity", "Gravity", 0.325f, "15");
        projectileDragInput = CreateSettingRow(parent, "ProjectileDrag", "Drag", 0.287f, "0");

        // 0 keeps the game's original range.
        CreateLabel(parent, "ProjectileRangeLabel", "Range (0=off)", new Vector2(0.335f, 0.275f), new Vector2(0.335f, 0.275f), Vector2.zero, new Vector2(112f, 24f), 12, new Color(0.91f,0.93f,0.96f), TextAnchor.MiddleLeft);
        projectileRangeInput = CreateInputField(parent, "ProjectileRangeInput", "0 = default", new Vector2(0.49f, 0.275f), new Vector2(80f, 25f));
        projectileRangeInput.contentType = InputField.ContentType.DecimalNumber;
        projectileRangeInput.characterLimit = 12;

        // Per-weapon scale multipliers for the model and its effects.
        weaponScaleSlider = CreateScaleSliderRow(parent, "WeaponScale", "Weapon Scale", 0.238f);
        effectScaleSlider = CreateScaleSliderRow(parent, "EffectScale", "Particle/Skill", 0.188f);
        // Returns early while settings are being populated or while updatingScaleControls is set,
        // so moving the slider from code does not look like a user edit. A preview exists only
        // once a model is loaded, but the draft save is scheduled either way.
        weaponScaleSlider.onValueChanged.AddListener((float value) => {
            if (isPopulatingSettings || updatingScaleControls) return;
            // ScaleFromSlider turns the slider position into the multiplier that is stored and
            // shown.
            customWeaponScale = ScaleFromSlider(value);
            UpdateScaleValueLabels();
            if (previewModel != null) {
                ApplyPreviewScale(customWeaponScale);
                UpdateStatus("Weapon scale " + FormatFloat(customWeaponScale) + "x — press APPLY, then SAVE");
            }
            ScheduleCurrentWeaponDraftSave();
        });
        // This mirrors the weapon slider, but it never touches the preview model and only updates
        // the stored effect scale, the labels and the status text.
        effectScaleSlider.onValueChanged.AddListener((float value) => {
            if (isPopulatingSettings || updatingScaleControls) return;
            customEffectScale = ScaleFromSlider(value);
            UpdateScaleValueLabels();
            // Particle/skill assets apply at use time, so slider motion does
            // not trigger APPLY. The draft save still persists the value.
            UpdateStatus("Particle/Skill scale " + FormatFloat(customEffectScale) + "x — press APPLY, then SAVE");
            ScheduleCurrentWeaponDraftSave();
        });
        // One shared delegate is used for the five projectile value fields, so any user change
        // there marks projectile settings to be applied.
        UnityEngine.Events.UnityAction<string> markProjectileChanged = (string ignored) => {
            if (!isPopulatingSettings) applyProjectileSettings = true;
        };
        projectileDamageInput.onValueChanged.AddListener(markProjectileChanged);
        projectileSpeedInput.onValueChanged.AddListener(markProjectileChanged);
        projectileGravityInput.onValueChanged.AddListener(markProjectileChanged);
        projectileDragInput.onValueChanged.AddListener(markProjectileChanged);
        projectileRangeInput.onValueChanged.AddListener(markProjectileChanged);

        // The Hit FX picker row (last argument false) and the Skill picker row (true) share y
        // 0.505 and belong to different tabs.
        CreateEffectPickerRow(parent, "ReplacementEffect", "Hit FX", 0.505f, "Particle / effect / skill", false);
        CreateButton(parent, "EffectModeToggle", "HIT", new Vector2(0.49f, 0.455f), new Vector2(125f, 26f), ToggleEffectMode, new Color(0.8f,0.82f,0.84f,1f), new Color(0.16f,0.18f,0.20f,1f));
        // Caption for the mode toggle.
        CreateLabel(parent, "EffectModeHint", "MODE", new Vector2(0.37f, 0.455f), new Vector2(0.37f, 0.455f), Vector2.zero, new Vector2(80f, 24f), 10, new Color(0.25f,0.27f,0.29f), TextAnchor.MiddleLeft);
        CreateLabel(parent, "EffectColorLabel", "FX Color", new Vector2(0.335f, 0.405f), new Vector2(0.335f, 0.405f), Vector2.zero, new Vector2(90f, 23f), 12, new Color(0.25f,0.27f,0.29f), TextAnchor.MiddleLeft);
        // Typing the hex code leaves the active-values summary stale until this
        // explicit edit is accepted. Commit it immediately rather than making
        // the user re-open the picker or toggle the tint off and on.
        effectColorHexInput = CreateInputField(parent, "EffectColorHexInput", "FFFFFF", new Vector2(0.465f, 0.405f), new Vector2(82f, 24f));
        effectColorHexInput.characterLimit = 6;
        // If the text does not parse, nothing happens and the field keeps what was typed. If it
        // parses, the colour is stored and the field is rewritten in ColorToHex form.
        // SetTextWithoutNotify does this without firing onValueChanged listeners.
        effectColorHexInput.onEndEdit.AddListener((string value) => {
            Color parsed;
            if (!TryParseHexColor(value, out parsed)) return;
            selectedEffectBaseColor = parsed;
            string canonical = ColorToHex(parsed);
            effectColorHexInput.SetTextWithoutNotify(canonical);
            // The picker's preview, palette highlight and brightness label are updated only when
            // its backdrop exists.
            if (effectColorPickerBackdrop != null) {
                UpdateEffectColorPickerPreview(parsed);
                RefreshEffectColorPaletteHighlight();
                UpdateEffectBrightnessLabel();
            }
            // A committed hex code also turns the tint on. The toggle's label is found by name on
            // the canvas and set to "ON" so it matches the flag.
            applyEffectColor = true;
            Transform tintButton = editorCanvas != null ? editorCanvas.transform.Find("EffectTintToggle") : null;
            Text tintLabel = tintButton != null ? tintButton.GetComponentInChildren<Text>(true) : null;
            if (tintLabel != null) tintLabel.text = "ON";
            // The colour is pushed to the preview only when a model is loaded. The draft save is
            // scheduled either way.
            if (previewModel != null) ApplySettingsToPreview();
            ScheduleCurrentWeaponDraftSave();
        });
        CreateButton(parent, "EffectColorPickerButton", "PALETTE", new Vector2(0.548f, 0.405f), new Vector2(44f, 24f), OpenEffectColorPicker);
        CreateLabel(parent, "EffectTintStateLabel", "Tint", new Vector2(0.335f, 0.36f), new Vector2(0.335f, 0.36f), Vector2.zero, new Vector2(90f, 23f), 12, new Color(0.25f,0.27f,0.29f), TextAnchor.MiddleLeft);
        CreateButton(parent, "EffectTintToggle", "OFF", new Vector2(0.49f, 0.36f), new Vector2(125f, 24f), ToggleEffectColor);
        // This toggle and the ability toggle below share the same position and size, so they
        // depend on the FX and SKILL tabs never being visible together.
        CreateButton(parent, "DisableOriginalHitFxToggle", "OLD HIT FX: ON", new Vector2(0.455f, 0.305f), new Vector2(170f, 24f), ToggleDisableOriginalHitFx, new Color(0.22f, 0.24f, 0.28f, 1f), Color.white);
        CreateEffectPickerRow(parent, "SkillEffect", "Skill", 0.505f, "Game or mod skill", true);
        CreateButton(parent, "DisableOriginalAbilityToggle", "OLD ABILITY: ON", new Vector2(0.455f, 0.305f), new Vector2(170f, 24f), ToggleDisableOriginalAbility, new Color(0.22f, 0.24f, 0.28f, 1f), Color.white);

        // Keep all projectile-related rows above the action buttons. The
        // bottom APPLY/LOAD row remains visible across every tab.
        CreateLabel(parent, "ReplacementProjectileLabel", "Projectile", new Vector2(0.335f, 0.515f), new Vector2(0.335f, 0.515f), Vector2.zero, new Vector2(112f, 24f), 12, new Color(0.91f,0.93f,0.96f), TextAnchor.MiddleLeft);
        // Browse opens the projectile picker; the field also accepts typed IDs.
        replacementProjectileInput = CreateInputField(parent, "ReplacementProjectileInput", "Original projectile", new Vector2(0.455f, 0.515f), new Vector2(112f, 25f));
        // The field accepts a typed projectile ID as well as a choice from the picker opened here.
        CreateButton(parent, "ReplacementProjectileBrowse", "BROWSE", new Vector2(0.575f, 0.515f), new Vector2(66f, 25f), OpenProjectilePicker);

        // Reset clears the projectile replacement.
        CreateButton(parent, "ClearProjectileSelection", "RESET", new Vector2(0.575f, 0.475f), new Vector2(66f, 24f), ClearProjectileSelection, new Color(0.28f, 0.12f, 0.14f, 1f), Color.white);

        CreateLabel(parent, "ProjectileColorLabel", "Projectile Color", new Vector2(0.335f, 0.445f), new Vector2(0.335f, 0.445f), Vector2.zero, new Vector2(112f, 24f), 12, new Color(0.91f,0.93f,0.96f), TextAnchor.MiddleLeft);
        CreateButton(parent, "ProjectileTintToggle", "OFF", new Vector2(0.465f, 0.445f), new Vector2(58f, 24f), ToggleProjectileColor);
        CreateButton(parent, "ProjectileColorPickerButton", "PALETTE", new Vector2(0.54f, 0.445f), new Vector2(66f, 24f), OpenProjectileColorPicker);
        // This text is kept in a field so it can show the current projectile colour and
        // multiplier. Here it starts as white at 1.00×.
        projectileColorSummaryText = CreateLabel(parent, "ProjectileColorSummary", "#FFFFFF  •  1.00×", new Vector2(0.415f, 0.395f), new Vector2(0.415f, 0.395f), Vector2.zero, new Vector2(205f, 24f), 12, new Color(0.76f,0.82f,0.89f), TextAnchor.MiddleCenter);
        CreateLabel(parent, "ProjectileCountLabel", "Amount", new Vector2(0.335f, 0.355f), new Vector2(0.335f, 0.355f), Vector2.zero, new Vector2(112f, 24f), 12, new Color(0.91f,0.93f,0.96f), TextAnchor.MiddleLeft);
        // The placeholder gives a range of 1 to 20, and the field starts at "1". Unlike the range
        // field, no content type or character limit is set on it here.
        projectileCountInput = CreateInputField(parent, "ProjectileCountInput", "1 - 20", new Vector2(0.49f, 0.355f), new Vector2(70f, 25f));
        projectileCountInput.text = "1";
        CreateLabel(parent, "ProjectileSizeLabel", "Shot Size (x)", new Vector2(0.335f, 0.315f), new Vector2(0.335f, 0.315f), Vector2.zero, new Vector2(112f, 24f), 12, new Color(0.91f,0.93f,0.96f), TextAnchor.MiddleLeft);
        projectileSizeInput = CreateInputField(parent, "ProjectileSizeInput", "0.1 - 10", new Vector2(0.49f, 0.315f), new Vector2(70f, 25f));
        projectileSizeInput.text = "1";

        // Six per-weapon values: XYZ position offset and XYZ Euler rotation.
        gripPositionXInput = CreateSettingRow(parent, "GripPosX", "Position X", 0.515f, "0");
        gripPositionYInput = CreateSettingRow(parent, "GripPosY", "Position Y", 0.475f, "0");
        gripPositionZInput = CreateSettingRow(parent, "GripPosZ", "Position Z", 0.435f, "0");
        gripRotationXInput = CreateSettingRow(parent, "GripRotX", "Rotation X", 0.395f, "0");
        gripRotationYInput = CreateSettingRow(parent, "GripRotY", "Rotation Y", 0.355f, "0");
        gripRotationZInput = CreateSettingRow(parent, "GripRotZ", "Rotation Z", 0.315f, "0");
        // Each grip field that exists is limited to decimal input of 16 characters and reapplies
        // the grip to the preview when its edit ends. Null fields are skipped.
        InputField[] gripInputs = new InputField[] { gripPositionXInput, gripPositionYInput, gripPositionZInput, gripRotationXInput, gripRotationYInput, gripRotationZInput };
        foreach (InputField input in gripInputs) {
            if (input == null) continue;
            input.contentType = InputField.ContentType.DecimalNumber;
            input.characterLimit = 16;
            // Preview each grip value as soon as its edit is committed.
            input.onEndEdit.AddListener((string ignored) => { ApplyGripInputsToPreview(); });
        }

        // APPLY and LOAD sit at y 0.105, below all tab content, and are never hidden by tab
        // switching.
        CreateButton(parent, "ApplyProperties", "APPLY", new Vector2(0.39f, 0.105f), new Vector2(95f, 30f), ApplySettingsToPreview, new Color(0.78f,0.81f,0.83f,1f), new Color(0.13f,0.15f,0.17f,1f));
        CreateButton(parent, "ReloadProperties", "LOAD", new Vector2(0.49f, 0.105f), new Vector2(95f, 30f), ReloadSelectedSettings);
    }

    // Typed values in the settings fields schedule a draft save as soon as
    // their edit ends, without waiting for APPLY/LOAD.
    private void HookSettingsDraftAutosave() {
        // No save while settings are being filled in, with no preview model, or before the canvas
        // exists, so loading a weapon never writes a draft for it.
        UnityEngine.Events.UnityAction<string> save = (string ignored) => {
            if (isPopulatingSettings || previewModel == null || editorCanvas == null) return;
            ScheduleCurrentWeaponDraftSave();
        };
        // Null entries are skipped, so this must run after every listed field has been created or
        // those fields get no autosave. The hex and grip fields end up with two onEndEdit
        // listeners each, their own plus this one.
        InputField[] fields = new InputField[] {
            damageInput, cooldownInput, meleeForceInput, projectileDamageInput, projectileSpeedInput,
            projectileGravityInput, projectileDragInput, projectileRangeInput, replacementEffectInput,
            replacementExplosionInput, replacementProjectileInput, effectColorHexInput, projectileCountInput,
            projectileSizeInput, gripPositionXInput, gripPositionYInput, gripPositionZInput,
            gripRotationXInput, gripRotationYInput, gripRotationZInput
        };
        foreach (InputField field in fields) if (field != null) field.onEndEdit.AddListener(save);
    }
}
