/*
 * Builds and runs part of the weapon editor's settings panel: scale rows that pair a 0–1 slider on
 * a logarithmic axis with a text box, dark outlines, grip position and rotation inputs, tab
 * switching, effect toggles and the effect colour picker window. A typed scale passes through
 * IsValidScale and ClampUserScale. It is then stored in customWeaponScale or customEffectScale,
 * mapped to a slider position and written back to the text box; the weapon scale is also applied
 * to the preview model. Most lookups find UI objects by name under editorCanvas, so these methods
 * do nothing until the canvas exists, and the names must match the objects that were created.
 * Every user edit handled here posts a status message, and most also schedule a draft save.
 */
using System;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

#pragma warning disable CS0618
public partial class WeaponEditor : BaseUnityPlugin
{
    /// <summary>
    /// Builds one row from a label, a slider and a text box, all placed at the same anchor height
    /// y. The slider works on a normalized 0–1 range, and ScaleToSliderValue and ScaleFromSlider
    /// convert between that position and a real scale. The key selects which scale the text box
    /// edits: "WeaponScale" means the weapon, and any other key means the effect scale.
    /// </summary>
    private Slider CreateScaleSliderRow(Transform parent, string key, string labelText, float y)
    {
        CreateLabel(parent, key + "Label", labelText,
            new Vector2(0.335f, y), new Vector2(0.335f, y), Vector2.zero,
            new Vector2(104f, 23f), 12, new Color(0.12f, 0.13f, 0.14f, 1f), TextAnchor.MiddleLeft);

        // The slider's root object is also its track: the background Image here becomes the
        // slider's tint target below.
        GameObject root = new GameObject(key + "Slider");
        root.transform.SetParent(parent, false);
        RectTransform rootRect = root.AddComponent<RectTransform>();
        rootRect.anchorMin = new Vector2(0.485f, y);
        rootRect.anchorMax = new Vector2(0.485f, y);
        rootRect.anchoredPosition = Vector2.zero;
        rootRect.sizeDelta = new Vector2(122f, 18f);
        Image background = root.AddComponent<Image>();
        background.color = new Color(0.76f, 0.78f, 0.8f, 1f);
        ApplyRoundedCorners(background);

        // The fill area is inset 4 units on every side, so the dark fill sits inside the lighter
        // track.
        GameObject fillArea = new GameObject("FillArea");
        fillArea.transform.SetParent(root.transform, false);
        RectTransform fillAreaRect = fillArea.AddComponent<RectTransform>();
        fillAreaRect.anchorMin = Vector2.zero;
        fillAreaRect.anchorMax = Vector2.one;
        fillAreaRect.offsetMin = new Vector2(4f, 4f);
        fillAreaRect.offsetMax = new Vector2(-4f, -4f);

        GameObject fill = new GameObject("Fill");
        fill.transform.SetParent(fillArea.transform, false);
        RectTransform fillRect = fill.AddComponent<RectTransform>();
        fillRect.anchorMin = Vector2.zero;
        fillRect.anchorMax = Vector2.one;
        fillRect.offsetMin = Vector2.zero;
        fillRect.offsetMax = Vector2.zero;
        Image fillImage = fill.AddComponent<Image>();
        fillImage.color = new Color(0.27f, 0.34f, 0.39f, 1f);
        ApplyRoundedCorners(fillImage);

        // The handle area is inset only horizontally, so the 18-unit-tall handle fills the full
        // track height while its centre stays 4 units from each end.
        GameObject handleArea = new GameObject("HandleArea");
        handleArea.transform.SetParent(root.transform, false);
        RectTransform handleAreaRect = handleArea.AddComponent<RectTransform>();
        handleAreaRect.anchorMin = Vector2.zero;
        handleAreaRect.anchorMax = Vector2.one;
        handleAreaRect.offsetMin = new Vector2(4f, 0f);
        handleAreaRect.offsetMax = new Vector2(-4f, 0f);

        GameObject handle = new GameObject("Handle");
        handle.transform.SetParent(handleArea.transform, false);
        RectTransform handleRect = handle.AddComponent<RectTransform>();
        // The handle is anchored at the left edge. The Slider component moves its anchors as the
        // value changes.
        handleRect.anchorMin = new Vector2(0f, 0.5f);
        handleRect.anchorMax = new Vector2(0f, 0.5f);
        handleRect.anchoredPosition = Vector2.zero;
        handleRect.sizeDelta = new Vector2(12f, 18f);
        Image handleImage = handle.AddComponent<Image>();
        handleImage.color = new Color(0.08f, 0.09f, 0.10f, 1f);
        ApplyRoundedCorners(handleImage);

        // The Slider is added only after the fill and handle objects exist, because their
        // RectTransforms are assigned to it here.
        Slider slider = root.AddComponent<Slider>();
        slider.interactable = true;
        slider.transition = Selectable.Transition.ColorTint;
        slider.targetGraphic = background;
        slider.fillRect = fillRect;
        slider.handleRect = handleRect;
        slider.direction = Slider.Direction.LeftToRight;
        slider.minValue = 0f;
        slider.maxValue = 1f;
        slider.wholeNumbers = false;
        // Starts the handle where a scale of 1 falls on the logarithmic axis, not at the middle of
        // the track. A 1 outside the editable bounds is clamped first.
        slider.value = ScaleToSliderValue(1f);

        InputField valueInput = CreateInputField(parent, key + "Value", "1",
            new Vector2(0.552f, y), new Vector2(48f, 22f));
        valueInput.characterLimit = 20;
        valueInput.contentType = InputField.ContentType.DecimalNumber;
        valueInput.onEndEdit.AddListener(delegate(string raw)
        {
            // Accepts a trailing multiplier suffix: " 1.5x" is trimmed to "1.5x" and then to
            // "1.5". Null input becomes empty and fails to parse.
            string clean = (raw ?? string.Empty).Trim().TrimEnd('x', 'X');

            float parsedScale;
            // Parsing uses the invariant culture, so a dot is always the decimal separator
            // whatever the system locale.
            if (!float.TryParse(
                clean,
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,
                out parsedScale)
                || !IsValidScale(parsedScale))
            {
                // Rejected input (unparsable, NaN, infinite, zero or negative) is not stored.
                // Refreshing the labels overwrites the box with the current stored scale.
                UpdateScaleValueLabels();
                return;
            }

            // Valid but out-of-range values are pulled into the editable bounds instead of being
            // rejected.
            parsedScale = ClampUserScale(parsedScale);

            // The flag stays raised only while the slider below is moved from typed text. It is
            // cleared before the labels refresh, so any code reading it can tell this write apart
            // from a user drag.
            updatingScaleControls = true;

            if (key == "WeaponScale")
            {
                customWeaponScale = parsedScale;

                if (weaponScaleSlider != null)
                    weaponScaleSlider.value = ScaleToSliderValue(parsedScale);
            }
            else
            {
                customEffectScale = parsedScale;

                if (effectScaleSlider != null)
                    effectScaleSlider.value = ScaleToSliderValue(parsedScale);
            }

            updatingScaleControls = false;

            UpdateScaleValueLabels();

            // Only the weapon scale changes the preview model here. The effect scale is stored and
            // saved but not shown on the preview by this handler.
            if (key == "WeaponScale" && previewModel != null)
                ApplyPreviewScale(customWeaponScale);

            ScheduleCurrentWeaponDraftSave();
            UpdateStatus(key + " set to " + FormatFloat(parsedScale) + "x — press APPLY, then SAVE");
        });

        // Stores the box in the field that matches the key, so UpdateScaleValueLabels can later
        // write to it.
        if (key == "WeaponScale") weaponScaleValueInput = valueInput; else effectScaleValueInput = valueInput;
        return slider;
    }

    /// <summary>
    /// Rewrites both scale text boxes from the stored scales. It first finds boxes that are not yet
    /// cached by their fixed names. Transform.Find with a plain name searches only the canvas's
    /// direct children, so a nested box is not found this way.
    /// </summary>
    private void UpdateScaleValueLabels()
    {
        if (weaponScaleValueInput == null && editorCanvas != null)
        {
            Transform candidate = editorCanvas.transform.Find("WeaponScaleValue");
            if (candidate != null) weaponScaleValueInput = candidate.GetComponent<InputField>();
        }

        if (effectScaleValueInput == null && editorCanvas != null)
        {
            Transform candidate = editorCanvas.transform.Find("EffectScaleValue");
            if (candidate != null) effectScaleValueInput = candidate.GetComponent<InputField>();
        }

        // A focused box is skipped so the user's half-typed text is not replaced.
        // SetTextWithoutNotify changes the text without raising the field's change events. The
        // "0.####" format keeps up to four decimals and drops trailing zeros, so 1.50 shows as
        // "1.5".
        if (weaponScaleValueInput != null && !weaponScaleValueInput.isFocused)
            weaponScaleValueInput.SetTextWithoutNotify(ClampUserScale(customWeaponScale).ToString("0.####", System.Globalization.CultureInfo.InvariantCulture));
        if (effectScaleValueInput != null && !effectScaleValueInput.isFocused)
            effectScaleValueInput.SetTextWithoutNotify(ClampUserScale(customEffectScale).ToString("0.####", System.Globalization.CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Invalid values fall back to 1, not to the nearest bound: NaN, −3 and 0 all become 1, while a
    /// very large finite value becomes MaximumEditableScale.
    /// </summary>
    private float ClampUserScale(float value)
    {
        if (!IsValidScale(value))
            return 1f;

        return Mathf.Clamp(value, MinimumEditableScale, MaximumEditableScale);
    }

    /// <summary>
    /// Maps a slider position to a scale geometrically: it interpolates between log10 of the bounds
    /// and raises 10 to the result. With bounds of 0.1 and 10, for example, 0 gives 0.1, 0.5 gives
    /// 10^0 = 1 and 1 gives 10, so equal slider steps multiply the scale by equal factors.
    /// </summary>
    private float ScaleFromSlider(float normalizedValue)
    {
        float logarithmicMinimum = Mathf.Log10(MinimumEditableScale);
        float logarithmicMaximum = Mathf.Log10(MaximumEditableScale);

        return ClampUserScale(Mathf.Pow(
            10f,
            Mathf.Lerp(
                logarithmicMinimum,
                logarithmicMaximum,
                Mathf.Clamp01(normalizedValue))));
    }

    /// <summary>
    /// This is the inverse of ScaleFromSlider. The scale is clamped first so the logarithm never
    /// sees zero or a negative value, and InverseLerp keeps the result within 0..1. With bounds of
    /// 0.1 and 10, a scale of 1 maps to 0.5.
    /// </summary>
    private float ScaleToSliderValue(float scale)
    {
        float logarithmicMinimum = Mathf.Log10(MinimumEditableScale);
        float logarithmicMaximum = Mathf.Log10(MaximumEditableScale);

        return Mathf.InverseLerp(
            logarithmicMinimum,
            logarithmicMaximum,
            Mathf.Log10(ClampUserScale(scale)));
    }

    /// <summary>
    /// Only finite, strictly positive values count as scales. This also protects the Log10 calls
    /// from zero and negative input.
    /// </summary>
    private bool IsValidScale(float value)
    {
        return !float.IsNaN(value)
            && !float.IsInfinity(value)
            && value > 0f;
    }

    /// <summary>
    /// The combined scale is the fit scale multiplied by the user scale. Flooring the fit scale at
    /// 0.001 keeps a zero or negative fit from collapsing or mirroring the model.
    /// </summary>
    private void ApplyPreviewScale(float weaponScale)
    {
        if (previewModel == null) return;

        float safe = ClampUserScale(weaponScale);
        float combinedScale = Mathf.Max(0.001f, previewFitScale) * safe;

        previewModel.transform.localScale = Vector3.one * combinedScale;

        // Shifts the model so its scaled fit centre lands on previewRootPositionOffset. For
        // example, centre (0, 0.5, 0), fit 2 and user scale 1.5 give a combined scale of 3 and a
        // position of (0, −1.5, 0) plus the offset.
        previewModel.transform.localPosition =
            -previewFitCenter * combinedScale
            + previewRootPositionOffset;
    }

    /// <summary>
    /// Only objects that carry a Graphic get an outline. An existing Outline is reused rather than
    /// stacked, so repeated calls just update colour and thickness, and the last call wins.
    /// </summary>
    private void AddDarkOutline(Transform target, float thickness)
    {
        if (target == null) return;
        Graphic graphic = target.GetComponent<Graphic>();
        if (graphic == null) return;
        Outline outline = target.GetComponent<Outline>();
        if (outline == null) outline = target.gameObject.AddComponent<Outline>();
        outline.effectColor = new Color(0.035f, 0.04f, 0.045f, 0.95f);
        // A distance of (t, −t) offsets the outline right and down. Turning off useGraphicAlpha
        // keeps its strength independent of the graphic's own alpha.
        outline.effectDistance = new Vector2(thickness, -thickness);
        outline.useGraphicAlpha = false;
    }

    /// <summary>
    /// Outlines a fixed list of named objects, then every InputField under the canvas.
    /// </summary>
    private void ApplyDarkUiOutlines()
    {
        if (editorCanvas == null) return;

        string[] names =
        {
            "WeaponListPanel", "WeaponSettingsPanel", "WeaponSearchInput", "SaveWeaponNameInput",
            "Save", "Close", "TabStats", "TabColor", "TabFX", "TabSkill", "TabShot", "TabGrip",
            "WeaponScaleSlider", "EffectScaleSlider", "EffectModeToggle", "DisableOriginalHitFxToggle", "DisableOriginalAbilityToggle",
            "DeleteSavedWeapon", "EffectColorHexInput", "EffectColorPickerButton", "EffectTintToggle",
            "ReplacementProjectileInput", "ReplacementProjectileBrowse", "ClearProjectileSelection",
            "ProjectileTintToggle", "ProjectileColorPickerButton", "ProjectilePickerPanel", "ProjectileColorPickerPanel",
            "ReplacementEffectInput", "ReplacementEffectBrowse", "SkillEffectInput", "SkillEffectBrowse",
            "ApplyProperties", "ReloadProperties", "TransformInspectorPanel", "TransformApply", "TransformDeletePart",
            "ColorPickerWindow", "ColorPickerPartsViewport", "ColorBrightnessSlider", "ColorPickerSwatch"
        };

        // The snapshot includes inactive objects and is taken once, before the loop. Objects on
        // hidden tabs still get outlined, but objects created after this call do not.
        Transform[] all = editorCanvas.GetComponentsInChildren<Transform>(true);
        foreach (string wanted in names)
        {
            // A direct child is tried first. Otherwise the first object in the snapshot with the
            // exact name is used, and names that are not found are skipped.
            Transform found = editorCanvas.transform.Find(wanted);

            if (found == null)
            {
                for (int i = 0; i < all.Length; i++)
                {
                    if (all[i] != null && all[i].name == wanted)
                    {
                        found = all[i];
                        break;
                    }
                }
            }

            // The two main panels and the colour picker window get the heavier 2-unit outline;
            // everything else in the list gets 1.25.
            if (found != null)
                AddDarkOutline(found,
                    wanted == "WeaponListPanel" || wanted == "WeaponSettingsPanel" || wanted == "ColorPickerWindow" ? 2f : 1.25f);
        }

        InputField[] fields = editorCanvas.GetComponentsInChildren<InputField>(true);
        for (int i = 0; i < fields.Length; i++)
        {
            InputField field = fields[i];
            if (field == null)
            {
                continue;
            }

            // Because AddDarkOutline reuses the Outline, named inputs outlined above, such as
            // WeaponSearchInput, end with the 1.1 thickness set here.
            AddDarkOutline(field.transform, 1.1f);
        }
    }

        #pragma warning restore CS0618
        /// <summary>
        /// Nothing runs while isPopulatingSettings is set, so filling the grip fields from saved
        /// data does not echo back into the preview and trigger a draft save.
        /// </summary>
        private void ApplyGripInputsToPreview()
    {
        if (isPopulatingSettings || previewModel == null) return;

        // Each field is read with the current offset or angle as its fallback and with the bounds
        // passed here: ±1000 for position and ±36000 degrees for rotation.
        Vector3 position = new Vector3(
            ReadInputFloat(gripPositionXInput, previewRootPositionOffset.x, -1000f, 1000f),
            ReadInputFloat(gripPositionYInput, previewRootPositionOffset.y, -1000f, 1000f),
            ReadInputFloat(gripPositionZInput, previewRootPositionOffset.z, -1000f, 1000f));
        Vector3 rotation = new Vector3(
            ReadInputFloat(gripRotationXInput, previewModel.transform.localEulerAngles.x, -36000f, 36000f),
            ReadInputFloat(gripRotationYInput, previewModel.transform.localEulerAngles.y, -36000f, 36000f),
            ReadInputFloat(gripRotationZInput, previewModel.transform.localEulerAngles.z, -36000f, 36000f));

        // Storing the offset lets a later ApplyPreviewScale keep the grip position when the scale
        // changes.
        previewRootPositionOffset = position;
        // Uses the model's current localScale rather than recomputing the combined scale. For the
        // uniform scale set by ApplyPreviewScale, this gives the same centring as that method.
        previewModel.transform.localPosition =
            -Vector3.Scale(previewFitCenter, previewModel.transform.localScale)
            + position;
        previewModel.transform.localEulerAngles = rotation;
        SyncTransformInspector();
        ScheduleCurrentWeaponDraftSave();
        UpdateStatus("Grip position/rotation updated in preview — APPLY then SAVE for UC/Battle");
    }

    /// <summary>
    /// Normalizes the tab name: null or empty, and any unknown value, become "STATS", and case is
    /// ignored, so "fx" becomes "FX".
    /// </summary>
    private void SetSettingsTab(string tab)
    {
        currentSettingsTab = string.IsNullOrEmpty(tab) ? "STATS" : tab.ToUpperInvariant();
        if (currentSettingsTab != "STATS" && currentSettingsTab != "COLOR" && currentSettingsTab != "FX" && currentSettingsTab != "SKILL" && currentSettingsTab != "SHOT" && currentSettingsTab != "GRIP") currentSettingsTab = "STATS";

        // Each group is shown when its tab is selected and hidden otherwise. The effect scale,
        // effect colour and effect mode groups are shared by the FX and SKILL tabs.
        SetEditorObjectsVisible(new string[]
        {
            "DamageLabel", "DamageInput", "CooldownLabel", "CooldownInput",
            "MeleeForceLabel", "MeleeForceInput", "ProjectileDamageLabel",
            "ProjectileDamageInput", "ProjectileSpeedLabel", "ProjectileSpeedInput",
            "ProjectileGravityLabel", "ProjectileGravityInput",
            "ProjectileDragLabel", "ProjectileDragInput",
            "WeaponScaleLabel", "WeaponScaleSlider", "WeaponScaleValue"
        }, currentSettingsTab == "STATS");

        SetEditorObjectsVisible(new string[] { "EffectScaleLabel", "EffectScaleSlider", "EffectScaleValue" }, currentSettingsTab == "FX" || currentSettingsTab == "SKILL");
        SetEditorObjectsVisible(new string[] { "ColorPickerHint" }, currentSettingsTab == "COLOR");
        SetEditorObjectsVisible(new string[] { "ReplacementEffectLabel", "ReplacementEffectInput", "ReplacementEffectBrowse" }, currentSettingsTab == "FX");
        SetEditorObjectsVisible(new string[] { "EffectColorLabel", "EffectColorHexInput", "EffectColorPickerButton", "EffectTintStateLabel", "EffectTintToggle" }, currentSettingsTab == "FX" || currentSettingsTab == "SKILL");
        SetEditorObjectsVisible(new string[] { "EffectModeToggle", "EffectModeHint" }, currentSettingsTab == "FX" || currentSettingsTab == "SKILL");
        SetEditorObjectsVisible(new string[] { "DisableOriginalHitFxToggle" }, currentSettingsTab == "FX");
        SetEditorObjectsVisible(new string[] { "DisableOriginalAbilityToggle" }, currentSettingsTab == "SKILL");
        SetEditorObjectsVisible(new string[] { "GripPosXLabel", "GripPosXInput", "GripPosYLabel", "GripPosYInput", "GripPosZLabel", "GripPosZInput", "GripRotXLabel", "GripRotXInput", "GripRotYLabel", "GripRotYInput", "GripRotZLabel", "GripRotZInput" }, currentSettingsTab == "GRIP");
        SetEditorObjectsVisible(new string[] { "SkillEffectLabel", "SkillEffectInput", "SkillEffectBrowse" }, currentSettingsTab == "SKILL");
        SetEditorObjectsVisible(new string[]
        {
            "ReplacementProjectileLabel", "ReplacementProjectileInput", "ReplacementProjectileBrowse",
            "ClearProjectileSelection", "ProjectileColorLabel", "ProjectileTintToggle",
            "ProjectileColorPickerButton", "ProjectileColorSummary", "ProjectileModeHint",
            "ProjectileCountLabel", "ProjectileCountInput", "ProjectileSizeLabel",
            "ProjectileSizeInput", "ProjectileRangeLabel", "ProjectileRangeInput"
        }, currentSettingsTab == "SHOT");

        // Tab colours are set after visibility. The button-text refreshes come last, so any toggle
        // that just became visible shows current state.
        SetTabButtonLook("TabStats", currentSettingsTab == "STATS");
        SetTabButtonLook("TabColor", currentSettingsTab == "COLOR");
        SetTabButtonLook("TabFX", currentSettingsTab == "FX");
        SetTabButtonLook("TabSkill", currentSettingsTab == "SKILL");
        SetTabButtonLook("TabShot", currentSettingsTab == "SHOT");
        SetTabButtonLook("TabGrip", currentSettingsTab == "GRIP");
        UpdateEffectModeButton();
        UpdateSourceDisableButtons();
        UpdateProjectileTintButton();
        UpdateProjectileColorSummary();
    }

    /// <summary>
    /// A direct child is checked first, then every descendant, including inactive ones, with an
    /// exact case-sensitive name match. The first match in hierarchy order is returned.
    /// </summary>
    private Transform FindEditorTransform(string objectName)
    {
        if (editorCanvas == null || string.IsNullOrEmpty(objectName)) return null;
        Transform direct = editorCanvas.transform.Find(objectName);
        if (direct != null) return direct;
        Transform[] all = editorCanvas.GetComponentsInChildren<Transform>(true);
        for (int i = 0; i < all.Length; i++)
        {
            Transform candidate = all[i];
            if (candidate != null && string.Equals(candidate.name, objectName, StringComparison.Ordinal)) return candidate;
        }
        return null;
    }

    /// <summary>
    /// Names that are not found are skipped. SetActive is called only when the state actually
    /// differs.
    /// </summary>
    private void SetEditorObjectsVisible(string[] names, bool visible)
    {
        if (editorCanvas == null || names == null) return;

        for (int i = 0; i < names.Length; i++)
        {
            Transform transform = FindEditorTransform(names[i]);
            if (transform == null) continue;

            GameObject target = transform.gameObject;
            if (target.activeSelf != visible) target.SetActive(visible);
        }
    }

    /// <summary>
    /// The look is found only among the canvas's direct children. The selected tab turns blue; the
    /// others get a dark slate colour.
    /// </summary>
    private void SetTabButtonLook(string name, bool selected)
    {
        if (editorCanvas == null) return;
        Transform tab = editorCanvas.transform.Find(name);
        Image image = tab != null ? tab.GetComponent<Image>() : null;
        if (image != null) image.color = selected ? new Color(0.18f, 0.39f, 0.59f, 1f) : new Color(0.19f, 0.225f, 0.275f, 1f);
    }

    /// <summary>
    /// Flips between applying the effect always and applying it on hit, then refreshes the button
    /// label and, if a preview exists, re-applies settings to it.
    /// </summary>
    private void ToggleEffectMode()
    {
        effectModeAlways = !effectModeAlways;
        UpdateEffectModeButton();
        UpdateStatus(effectModeAlways ? "Mode: Always" : "Mode: Hit");
        if (previewModel != null) ApplySettingsToPreview();
    }

    private void UpdateEffectModeButton()
    {
        if (editorCanvas == null) return;

        Transform toggle = editorCanvas.transform.Find("EffectModeToggle");
        Text text = toggle != null
            ? toggle.GetComponentInChildren<Text>(true)
            : null;

        if (text != null)
            text.text = effectModeAlways ? "ALWAYS" : "HIT";
    }

    /// <summary>
    /// Flips the flag and refreshes the button text. If a preview exists the settings are
    /// re-applied, and a draft save is scheduled.
    /// </summary>
    private void ToggleDisableOriginalHitFx()
    {
        disableOriginalHitFx = !disableOriginalHitFx;
        UpdateSourceDisableButtons();
        if (previewModel != null) ApplySettingsToPreview();
        ScheduleCurrentWeaponDraftSave();
        UpdateStatus(disableOriginalHitFx ? "Original hit FX disabled on private weapon/projectile copies" : "Original hit FX restored");
    }

    private void ToggleDisableOriginalAbility()
    {
        disableOriginalAbility = !disableOriginalAbility;
        UpdateSourceDisableButtons();
        if (previewModel != null) ApplySettingsToPreview();
        ScheduleCurrentWeaponDraftSave();
        UpdateStatus(disableOriginalAbility ? "Original skill/ability references disabled" : "Original skill/ability references restored");
    }



    /// <summary>
    /// The labels describe the original behaviour, so a true disable flag shows "OFF".
    /// </summary>
    private void UpdateSourceDisableButtons()
    {
        if (editorCanvas == null) return;
        Transform hitToggle = FindEditorTransform("DisableOriginalHitFxToggle");
        Text hitText = hitToggle != null ? hitToggle.GetComponentInChildren<Text>(true) : null;
        if (hitText != null) hitText.text = disableOriginalHitFx ? "OLD HIT FX: OFF" : "OLD HIT FX: ON";

        Transform abilityToggle = FindEditorTransform("DisableOriginalAbilityToggle");
        Text abilityText = abilityToggle != null ? abilityToggle.GetComponentInChildren<Text>(true) : null;
        if (abilityText != null) abilityText.text = disableOriginalAbility ? "OLD ABILITY: OFF" : "OLD ABILITY: ON";
    }

    /// <summary>
    /// The explosions flag decides which input field is stored and which prefab list the "..."
    /// button opens. The delegate captures the flag's value for this row.
    /// </summary>
    private void CreateEffectPickerRow(Transform parent, string objectName, string label, float y, string placeholder, bool explosions)
    {
        CreateLabel(parent, objectName + "Label", label,
            new Vector2(0.335f, y), new Vector2(0.335f, y), Vector2.zero,
            new Vector2(125f, 23f), 11, new Color(0.91f, 0.93f, 0.96f), TextAnchor.MiddleLeft);
        InputField field = CreateInputField(parent, objectName + "Input", placeholder,
            new Vector2(0.455f, y), new Vector2(112f, 24f));
        // Only the field matching the flag is assigned, so the two calls must be made once with
        // each flag value to fill both fields.
        if (explosions) replacementExplosionInput = field; else replacementEffectInput = field;
        CreateButton(parent, objectName + "Browse", "...",
            new Vector2(0.565f, y), new Vector2(42f, 24f),
            new UnityEngine.Events.UnityAction(delegate { OpenPrefabPicker(explosions); }),
            new Color(0.20f, 0.28f, 0.34f, 1f), Color.white);
    }

    /// <summary>
    /// Only the button text and the preview are updated here. The toggle is found only among the
    /// canvas's direct children.
    /// </summary>
    private void ToggleEffectColor()
    {
        applyEffectColor = !applyEffectColor;

        Transform tintToggle = editorCanvas != null
            ? editorCanvas.transform.Find("EffectTintToggle")
            : null;

        Text text = tintToggle != null
            ? tintToggle.GetComponentInChildren<Text>(true)
            : null;

        if (text != null)
            text.text = applyEffectColor ? "ON" : "OFF";

        UpdateStatus(applyEffectColor ? "Tint ON" : "Tint OFF");
        if (previewModel != null) ApplySettingsToPreview();
    }

    /// <summary>
    /// Only one picker exists at a time. If it is already open, it is moved to the front and
    /// returned without rebuilding or reloading its colour.
    /// </summary>
    private void OpenEffectColorPicker()
    {
        if (effectColorPickerBackdrop != null)
        {
            effectColorPickerBackdrop.transform.SetAsLastSibling();
            return;
        }

        if (editorCanvas == null) return;

        // The backdrop stretches over the whole canvas, and as the last sibling it is drawn over
        // the editor, dimming it behind the panel.
        GameObject backdrop = CreatePanel(editorCanvas.transform,
            "EffectColorPickerBackdrop",
            Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero,
            new Color(0.004f, 0.006f, 0.012f, 0.88f));
        effectColorPickerBackdrop = backdrop;
        backdrop.transform.SetAsLastSibling();

        GameObject panel = CreatePanel(backdrop.transform, "EffectColorPickerPanel",
            new Vector2(0.22f, 0.20f), new Vector2(0.78f, 0.80f), Vector2.zero, Vector2.zero,
            new Color(0.018f, 0.023f, 0.034f, 0.99f));

        CreateLabel(panel.transform, "EffectColorPickerTitle", "PARTICLE / SKILL COLOR PALETTE",
            new Vector2(0.06f, 0.88f), new Vector2(0.75f, 0.97f), Vector2.zero, Vector2.zero,
            18, new Color(0.10f, 0.11f, 0.12f), TextAnchor.MiddleLeft);
        CreateButton(panel.transform, "EffectColorPickerClose", "X",
            new Vector2(0.90f, 0.925f), new Vector2(80f, 28f),
            CloseEffectColorPicker, new Color(0.24f, 0.27f, 0.32f, 1f), Color.white);

        CreateEffectColorPalette(panel.transform);

        CreateEffectBrightnessControl(panel.transform);

        GameObject swatchObject = new GameObject("EffectColorSwatch");
        swatchObject.transform.SetParent(panel.transform, false);
        RectTransform swatchRect = swatchObject.AddComponent<RectTransform>();
        swatchRect.anchorMin = new Vector2(0.08f, 0.075f);
        swatchRect.anchorMax = new Vector2(0.18f, 0.180f);
        swatchRect.offsetMin = Vector2.zero;
        swatchRect.offsetMax = Vector2.zero;
        // The swatch Image is kept in effectColorSwatch so the preview update below can colour it.
        effectColorSwatch = swatchObject.AddComponent<Image>();

        effectColorHexLabel = CreateLabel(panel.transform, "EffectColorHexPreview", "#FFFFFF",
            new Vector2(0.21f, 0.080f), new Vector2(0.43f, 0.170f), Vector2.zero, Vector2.zero,
            18, new Color(0.10f, 0.11f, 0.12f), TextAnchor.MiddleLeft);

        CreateLabel(panel.transform, "EffectColorPickerHelp",
            "Choose a color and brightness/glow, then apply to HIT FX or SKILL.",
            new Vector2(0.08f, 0.015f), new Vector2(0.68f, 0.070f), Vector2.zero, Vector2.zero,
            10, new Color(0.18f, 0.19f, 0.20f), TextAnchor.MiddleLeft);

        CreateButton(panel.transform, "ApplyEffectColorPicker", "APPLY COLOR",
            new Vector2(0.79f, 0.125f), new Vector2(150f, 34f),
            ApplyEffectColorPicker, new Color(1f, 0.66f, 0.16f, 1f), new Color(0.10f, 0.11f, 0.13f));

        CreateButton(panel.transform, "EffectPaletteModelInvisible", "MODEL INVISIBLE: OFF",
            new Vector2(0.60f, 0.045f), new Vector2(142f, 25f),
            ToggleModelInvisibleMode, new Color(0.20f, 0.24f, 0.29f, 1f), Color.white);
        CreateButton(panel.transform, "EffectPaletteParticleInvisible", "PARTICLE INVISIBLE: OFF",
            new Vector2(0.84f, 0.045f), new Vector2(154f, 25f),
            ToggleParticleInvisibleMode, new Color(0.20f, 0.24f, 0.29f, 1f), Color.white);

        Color parsed;
        // A missing field or unparsable hex text starts the palette at the last accepted colour.
        if (!TryParseHexColor(effectColorHexInput != null ? effectColorHexInput.text : "FFFFFF", out parsed)) parsed = selectedEffectBaseColor;
        // The parsed or fallback colour becomes the new base, then the brightness slider, preview,
        // palette highlight and brightness label are synced to it in that order.
        selectedEffectBaseColor = parsed;
        if (effectBrightnessSlider != null) effectBrightnessSlider.value = BrightnessToSliderValue(selectedEffectBrightness);
        UpdateEffectColorPickerPreview(parsed);
        RefreshEffectColorPaletteHighlight();
        UpdateEffectBrightnessLabel();
        // Called after every picker object has been created, so the new window's objects exist
        // when it runs.
        ApplyDarkTheme();
    }

    /// <summary>
    /// Row 8 is a grayscale ramp: column 0 is white and column 15 is black (1 − 15/15 = 0). Rows
    /// 0–7 use the column as hue (col/16), and move from pale and bright to saturated and dark as
    /// the row rises.
    /// </summary>
    private Color GetStandardPaletteColor(int row, int col)
    {
        if (row == 8)
        {
            float gray = 1f - col / 15f;
            return new Color(gray, gray, gray, 1f);
        }

        // Hue col/16 stops at 0.9375 for column 15, so the last column does not repeat the red of
        // column 0. For example, row 7, column 8 gives hue 0.5, saturation 1 and value 0.2, a dark
        // cyan of (0, 0.2, 0.2).
        float row01 = row / 7f;
        float hue = col / 16f;
        float saturation = Mathf.Lerp(0.18f, 1f, row01);
        float value = Mathf.Lerp(1.0f, 0.20f, row01);
        return Color.HSVToRGB(hue, saturation, value);
    }
}
