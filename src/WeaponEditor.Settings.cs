/*
 * Moves weapon settings between three forms: the editor's input fields and working state, a
 * WeaponSettings value, and a live weapon GameObject. ReadSettingsFromObject takes stored values
 * from a WeaponEditorSettingsMarker when the object has one, and otherwise reads game components
 * by type name and member name. ReadSettingsFromInputs parses and clamps the UI fields.
 * PopulateSettingsInputs pushes a WeaponSettings back into the fields and working lists, and
 * ApplySettingsToObject writes one onto an object's marker, transform, materials, weapon members
 * and projectile reference. ApplySettingsToPreview chains inputs to object for the preview model,
 * then puts back the preview's own scale, rotation and offset.
 */
using System;
using System.Globalization;
using BepInEx;
using UnityEngine;
using UnityEngine.UI;


public partial class WeaponEditor : BaseUnityPlugin
{
    /// <summary>
    /// Throws away the current edits and refills every input from the weapon at
    /// selectedWeaponIndex; an index outside weaponCandidates leaves the inputs untouched.
    /// </summary>
    void ReloadSelectedSettings()
    {
        if (selectedWeaponIndex < 0 || selectedWeaponIndex >= weaponCandidates.Count)
        {
            UpdateStatus("Status: Select a weapon first");
            return;
        }

        // A null root means there is nothing to read, so the inputs keep their current values
        // rather than being reset to defaults.
        GameObject originalRoot = FindWeaponRoot(weaponCandidates[selectedWeaponIndex]);
        if (originalRoot == null)
        {
            UpdateStatus("Weapon unavailable");
            return;
        }

        // ReadSettingsFromObject prefers values stored on an editor marker and falls back to the
        // game's own components, so an edited weapon reloads its edits, not the stock values.
        PopulateSettingsInputs(ReadSettingsFromObject(originalRoot));
        UpdateStatus("Status: Properties reloaded from source weapon");
    }

    /// <summary>
    /// Fills the working lists, flags and UI fields from one WeaponSettings; a null argument is
    /// replaced by a default WeaponSettings before NormalizeSettings runs.
    /// </summary>
    void PopulateSettingsInputs(WeaponSettings settings)
    {
        if (settings == null) settings = new WeaponSettings();
        NormalizeSettings(settings);
        // isPopulatingSettings stays true from here to the method's last line, bracketing every
        // field and flag write below.
        isPopulatingSettings = true;
        overrideMeleeForce = settings.overrideMeleeForce;
        applyProjectileSettings = settings.applyProjectileSettings;
        applyGlobalColor = settings.applyGlobalColor;
        // The working lists are cleared and rebuilt, so nothing from the previously shown weapon
        // survives; null entries in the incoming lists are skipped.
        workingPartColors.Clear();
        if (settings.partColors != null)
        {
            foreach (WeaponEditorPartColor color in settings.partColors)
            {
                if (color != null) workingPartColors.Add(ClonePartColor(color));
            }
        }
        workingModelParts.Clear();
        if (settings.modelParts != null)
        {
            foreach (WeaponEditorModelPart part in settings.modelParts)
            {
                if (part != null) workingModelParts.Add(CloneModelPart(part));
            }
        }
        workingPartVisibilities.Clear();
        workingPartVisibilities.AddRange(ClonePartVisibilities(settings.partVisibilities));

        // Hex fields show the normalised form, so a stored "#f0a" displays as "FF00AA" and
        // unreadable text displays as "FFFFFF".
        if (colorHexInput != null) colorHexInput.text = NormalizeHexColor(settings.colorHex);
        if (damageInput != null) damageInput.text = FormatFloat(settings.damage);
        if (cooldownInput != null) cooldownInput.text = FormatFloat(settings.cooldown);
        if (meleeForceInput != null) meleeForceInput.text = FormatFloat(settings.meleeForce);
        if (projectileDamageInput != null) projectileDamageInput.text = FormatFloat(settings.projectileDamage);
        if (projectileSpeedInput != null) projectileSpeedInput.text = FormatFloat(settings.projectileSpeed);
        if (projectileGravityInput != null) projectileGravityInput.text = FormatFloat(settings.projectileGravity);
        if (projectileDragInput != null) projectileDragInput.text = FormatFloat(settings.projectileDrag);
        if (projectileRangeInput != null) projectileRangeInput.text = FormatFloat(settings.projectileRange);
        if (replacementEffectInput != null) replacementEffectInput.text = settings.replacementEffectName ?? string.Empty;
        if (replacementExplosionInput != null) replacementExplosionInput.text = settings.replacementExplosionName ?? string.Empty;
        if (replacementProjectileInput != null) replacementProjectileInput.text = settings.replacementProjectileName ?? string.Empty;
        if (effectColorHexInput != null) effectColorHexInput.text = NormalizeHexColor(settings.effectColorHex);
        Color effectColor;
        // When the hex does not parse, the base colour falls back to white; literal white text
        // also parses to white, so both paths give the same result.
        selectedEffectBaseColor = TryParseHexColor(settings.effectColorHex, out effectColor) ? effectColor : Color.white;
        selectedEffectBrightness = NormalizeColorBrightness(settings.effectColorBrightness);
        Color projectileColor;
        selectedProjectileBaseColor = TryParseHexColor(settings.projectileColorHex, out projectileColor) ? projectileColor : Color.white;
        selectedProjectileBrightness = NormalizeColorBrightness(settings.projectileColorBrightness);
        applyProjectileColor = settings.applyProjectileColor;
        projectileModelInvisible = settings.projectileModelInvisible;
        projectileParticleInvisible = settings.projectileParticleInvisible;
        // SetTextWithoutNotify updates the text without raising the field's change event, unlike
        // the plain .text assignments above. The count is clamped to 1–20, so a stored 0 shows "1"
        // and 35 shows "20".
        if (projectileCountInput != null) projectileCountInput.SetTextWithoutNotify(Mathf.Clamp(settings.projectileCount, 1, 20).ToString(CultureInfo.InvariantCulture));
        // Size is clamped to 0.1–10 and shown with at most two decimals, so 1.234 shows "1.23".
        if (projectileSizeInput != null) projectileSizeInput.SetTextWithoutNotify(Mathf.Clamp(settings.projectileSize, 0.1f, 10f).ToString("0.##", CultureInfo.InvariantCulture));
        customWeaponScale = ClampUserScale(settings.weaponScale);
        customEffectScale = ClampUserScale(settings.effectScale);
        // Assigning Slider.value raises its change event, so updatingScaleControls is held true
        // only around the two slider writes.
        updatingScaleControls = true;
        if (weaponScaleSlider != null) weaponScaleSlider.value = ScaleToSliderValue(customWeaponScale);
        if (effectScaleSlider != null) effectScaleSlider.value = ScaleToSliderValue(customEffectScale);
        updatingScaleControls = false;
        UpdateScaleValueLabels();
        applyEffectColor = settings.applyEffectColor;
        effectModeAlways = settings.effectModeAlways;
        disableOriginalHitFx = settings.disableOriginalHitFx;
        disableOriginalAbility = settings.disableOriginalAbility;
        // Grip offsets and angles show up to four decimals in invariant format, so a decimal comma
        // never appears whatever the system locale.
        if (gripPositionXInput != null) gripPositionXInput.SetTextWithoutNotify(settings.rootPositionOffset.x.ToString("0.####", CultureInfo.InvariantCulture));
        if (gripPositionYInput != null) gripPositionYInput.SetTextWithoutNotify(settings.rootPositionOffset.y.ToString("0.####", CultureInfo.InvariantCulture));
        if (gripPositionZInput != null) gripPositionZInput.SetTextWithoutNotify(settings.rootPositionOffset.z.ToString("0.####", CultureInfo.InvariantCulture));
        if (gripRotationXInput != null) gripRotationXInput.SetTextWithoutNotify(settings.rootEulerAngles.x.ToString("0.####", CultureInfo.InvariantCulture));
        if (gripRotationYInput != null) gripRotationYInput.SetTextWithoutNotify(settings.rootEulerAngles.y.ToString("0.####", CultureInfo.InvariantCulture));
        if (gripRotationZInput != null) gripRotationZInput.SetTextWithoutNotify(settings.rootEulerAngles.z.ToString("0.####", CultureInfo.InvariantCulture));
        // Modes outside 0–2 are pinned to the nearest end, so a stored 5 becomes 2.
        currentInvisibleMode = Mathf.Clamp(settings.invisibleMode, 0, 2);
        RefreshInvisibleModeButtons();

        // Transform.Find with a plain name looks only at direct children of the canvas; if the
        // toggle is absent its label is simply not updated.
        Transform tintTransform = editorCanvas != null ? editorCanvas.transform.Find("EffectTintToggle") : null;
        Text tintText = tintTransform != null ? tintTransform.GetComponentInChildren<Text>(true) : null;
        if (tintText != null) tintText.text = applyEffectColor ? "ON" : "OFF";
        UpdateEffectModeButton();
        UpdateSourceDisableButtons();
        UpdateProjectileTintButton();
        UpdateProjectileColorSummary();
        UpdateProjectileVisibilityButtons();

        isPopulatingSettings = false;
    }

    /// <summary>
    /// Invariant culture with up to four decimals and no trailing zeros, so 80f gives "80" and 1.5f
    /// gives "1.5"; ReadInputFloat reads this format back.
    /// </summary>
    string FormatFloat(float value)
    {
        return value.ToString("0.####", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Returns fallback for a missing field, blank text, text that does not parse, NaN or infinity.
    /// Otherwise it returns the clamped value, so cooldown text "0.01" becomes 0.05.
    /// </summary>
    float ReadInputFloat(InputField field, float fallback, float min, float max)
    {
        if (field == null || string.IsNullOrWhiteSpace(field.text)) return fallback;

        float parsed;
        // Commas become dots so "1,5" reads as 1.5, but "1,000.5" becomes "1.000.5", fails to
        // parse and yields the fallback; NumberStyles.Float also accepts exponents such as "1e3".
        string text = field.text.Trim().Replace(',', '.');
        if (!float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed) || float.IsNaN(parsed) || float.IsInfinity(parsed))
            return fallback;

        return Mathf.Clamp(parsed, min, max);
    }

    /// <summary>
    /// Produces six upper-case hex digits or "FFFFFF". Leading '#' characters and surrounding
    /// spaces are stripped, and three-digit shorthand is doubled, so " #f0a" gives "FF00AA". Any
    /// other length, including an eight-digit value with alpha, gives "FFFFFF".
    /// </summary>
    string NormalizeHexColor(string value)
    {
        if (string.IsNullOrEmpty(value)) return "FFFFFF";
        value = value.Trim().TrimStart('#');
        if (value.Length == 3)
            value = new string(new[] { value[0], value[0], value[1], value[1], value[2], value[2] });
        if (value.Length != 6) return "FFFFFF";
        for (int i = 0; i < value.Length; i++)
        {
            if (!Uri.IsHexDigit(value[i])) return "FFFFFF";
        }
        return value.ToUpperInvariant();
    }

    /// <summary>
    /// Invalid text normalises to white, so it returns false unless the text itself is white.
    /// </summary>
    bool TryParseHexColor(string value, out Color color)
    {
        // The out colour starts as white, so every false return leaves white in it.
        color = Color.white;
        string normalized = NormalizeHexColor(value);
        // Because bad input also normalises to "FFFFFF", the raw text is checked. Only "FFF" or
        // "FFFFFF", in any case and with an optional leading '#', counts as genuine white.
        string typed = (value ?? string.Empty).Trim().TrimStart('#');
        if (normalized == "FFFFFF" && !string.Equals(typed, "FFF", StringComparison.OrdinalIgnoreCase) && !string.Equals(typed, "FFFFFF", StringComparison.OrdinalIgnoreCase)) return false;
        byte r;
        byte g;
        byte b;
        if (!byte.TryParse(normalized.Substring(0, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out r)
            || !byte.TryParse(normalized.Substring(2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out g)
            || !byte.TryParse(normalized.Substring(4, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out b))
            return false;

        // Each byte is scaled to 0–1 with alpha fixed at 1, so "FF8000" gives (1, 0.502, 0, 1);
        // ColorToHex turns this back into the same text.
        color = new Color(r / 255f, g / 255f, b / 255f, 1f);
        return true;
    }

    /// <summary>
    /// Builds a fresh WeaponSettings from the UI fields and working state. Each number gets a
    /// fallback for unreadable text and is clamped to its range, so the result never holds NaN or
    /// out-of-range values from typing.
    /// </summary>
    WeaponSettings ReadSettingsFromInputs()
    {
        WeaponSettings settings = new WeaponSettings();
        settings.colorHex = NormalizeHexColor(colorHexInput != null ? colorHexInput.text : "FFFFFF");
        settings.applyGlobalColor = applyGlobalColor;
        settings.partColors = ClonePartColors(workingPartColors);
        // This runs before workingModelParts is cloned, so whatever it changes in that list is
        // included in the returned settings.
        CaptureModelPartsFromPreview();
        settings.modelParts = CloneModelParts(workingModelParts);
        settings.partVisibilities = ClonePartVisibilities(workingPartVisibilities);
        // An empty or bad damage field yields 80; cooldown falls back to 1 and cannot go below
        // 0.05. Melee force uses MaximumEditableScale as its ceiling.
        settings.damage = ReadInputFloat(damageInput, 80f, 0f, 10000f);
        settings.cooldown = ReadInputFloat(cooldownInput, 1f, 0.05f, 20f);
        settings.meleeForce = ReadInputFloat(meleeForceInput, 100f, 0f, MaximumEditableScale);
        settings.overrideMeleeForce = overrideMeleeForce;
        settings.projectileDamage = ReadInputFloat(projectileDamageInput, 80f, 0f, 10000f);
        settings.projectileSpeed = ReadInputFloat(projectileSpeedInput, 30f, 0f, 500f);
        settings.projectileGravity = ReadInputFloat(projectileGravityInput, 15f, 0f, 100f);
        settings.projectileDrag = ReadInputFloat(projectileDragInput, 0f, 0f, 10f);
        settings.projectileRange = ReadInputFloat(projectileRangeInput, 0f, 0f, 100000f);
        settings.applyProjectileSettings = applyProjectileSettings;
        settings.replacementProjectileName = replacementProjectileInput != null ? replacementProjectileInput.text.Trim() : string.Empty;
        // The original projectile name comes from the preview model's marker, not from any input,
        // and is empty when the preview has no marker.
        WeaponEditorSettingsMarker projectileMarker = previewModel != null ? previewModel.GetComponent<WeaponEditorSettingsMarker>() : null;
        settings.originalProjectileName = projectileMarker != null ? projectileMarker.originalProjectileName ?? string.Empty : string.Empty;
        // The projectile colour is the last accepted base colour, not text read from a field.
        settings.projectileColorHex = ColorToHex(selectedProjectileBaseColor);
        settings.projectileColorBrightness = NormalizeColorBrightness(selectedProjectileBrightness);
        settings.applyProjectileColor = applyProjectileColor;
        settings.projectileModelInvisible = projectileModelInvisible;
        settings.projectileParticleInvisible = projectileParticleInvisible;
        int parsedCount;
        // Only a plain integer parses, so "2.5" or an empty field gives 1, and "50" is cut to 20.
        settings.projectileCount = projectileCountInput != null && int.TryParse(projectileCountInput.text, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsedCount)
            ? Mathf.Clamp(parsedCount, 1, 20)
            : 1;
        settings.projectileSize = Mathf.Clamp(ReadInputFloat(projectileSizeInput, 1f, 0.1f, 10f), 0.1f, 10f);
        settings.replacementEffectName = replacementEffectInput != null ? replacementEffectInput.text.Trim() : string.Empty;
        settings.replacementExplosionName = replacementExplosionInput != null ? replacementExplosionInput.text.Trim() : string.Empty;
        // The FX colour is the last one accepted, so hex text that does not parse changes nothing.
        settings.effectColorHex = ColorToHex(selectedEffectBaseColor);
        settings.effectColorBrightness = NormalizeColorBrightness(selectedEffectBrightness);
        settings.applyEffectColor = applyEffectColor;
        settings.effectModeAlways = effectModeAlways;
        settings.disableOriginalHitFx = disableOriginalHitFx;
        settings.disableOriginalAbility = disableOriginalAbility;
        // An unreadable grip field keeps the preview's current offset on that axis rather than
        // snapping it to zero.
        settings.rootPositionOffset = new Vector3(
            ReadInputFloat(gripPositionXInput, previewRootPositionOffset.x, -1000f, 1000f),
            ReadInputFloat(gripPositionYInput, previewRootPositionOffset.y, -1000f, 1000f),
            ReadInputFloat(gripPositionZInput, previewRootPositionOffset.z, -1000f, 1000f));
        // Rotation falls back to the preview's current local angle, or 0 with no preview; the
        // ±36000 limit lets angles beyond one turn survive a round trip.
        settings.rootEulerAngles = new Vector3(
            ReadInputFloat(gripRotationXInput, previewModel != null ? previewModel.transform.localEulerAngles.x : 0f, -36000f, 36000f),
            ReadInputFloat(gripRotationYInput, previewModel != null ? previewModel.transform.localEulerAngles.y : 0f, -36000f, 36000f),
            ReadInputFloat(gripRotationZInput, previewModel != null ? previewModel.transform.localEulerAngles.z : 0f, -36000f, 36000f));
        // ApplySettingsToObject writes position and rotation only when this is true, so settings
        // taken without a preview leave the target's transform alone.
        settings.hasRootTransform = previewModel != null;
        settings.invisibleMode = Mathf.Clamp(currentInvisibleMode, 0, 2);
        settings.weaponScale = ClampUserScale(customWeaponScale);
        settings.effectScale = ClampUserScale(customEffectScale);
        // The marker path of ReadSettingsFromObject stamps the same number; the component path
        // does not set it.
        settings.schemaVersion = 15;
        return settings;
    }

    /// <summary>
    /// Applies the current inputs to the preview model and refreshes the editor around it. The
    /// preview ends with the scale, rotation and offset it had before the call, whatever the grip
    /// inputs hold.
    /// </summary>
    void ApplySettingsToPreview()
    {
        if (previewModel == null)
        {
            UpdateStatus("Status: Select a weapon before applying properties");
            return;
        }

        WeaponSettings settings = ReadSettingsFromInputs();
        Vector3 preservedScale = previewModel.transform.localScale;
        Vector3 preservedRotation = previewModel.transform.localEulerAngles;
        Vector3 preservedOffset = previewRootPositionOffset;
        // With weaponScale at 1, ApplySettingsToObject sets the scale to the marker's base scale,
        // and the line below this call replaces it with the preserved scale anyway.
        settings.weaponScale = 1f;
        ApplySettingsToObject(previewModel, settings, true);
        previewRootPositionOffset = preservedOffset;
        previewModel.transform.localScale = preservedScale;
        // Keeps the fitted centre at the origin plus the user offset. For example, fit centre (0,
        // 0.5, 0), scale 2 and offset (0, 0.1, 0) give a position of (0, -0.9, 0).
        previewModel.transform.localPosition = -Vector3.Scale(previewFitCenter, preservedScale) + previewRootPositionOffset;
        previewModel.transform.localEulerAngles = preservedRotation;
        selectedModelPartTransform = null;
        // Selects the last direct child whose name starts with "__WeaponEditorPart__"; if no child
        // matches, selection falls back to the model root.
        for (int i = 0; i < previewModel.transform.childCount; i++)
        {
            Transform child = previewModel.transform.GetChild(i);
            if (child != null && child.name.StartsWith("__WeaponEditorPart__", StringComparison.Ordinal)) selectedModelPartTransform = child;
        }
        selectedTransformTarget = selectedModelPartTransform != null ? selectedModelPartTransform : previewModel.transform;
        // The gizmo, explorer and inspector are rebuilt from the selection just chosen, and only
        // then is a draft save queued.
        RebuildModelPartGizmo();
        RefreshTransformExplorer();
        SyncTransformInspector();
        ScheduleCurrentWeaponDraftSave();
        UpdateStatus("Preview updated. Draft autosaved; press SAVE to register weapon in UC/Battle.");
    }

    /// <summary>
    /// Returns default settings for a null root. If the root has a marker, its stored values are
    /// copied, with null strings replaced and count and size clamped. Otherwise stock values are
    /// read from the game components.
    /// </summary>
    WeaponSettings ReadSettingsFromObject(GameObject root)
    {
        WeaponSettings settings = new WeaponSettings();
        if (root == null) return settings;

        WeaponEditorSettingsMarker marker = root.GetComponent<WeaponEditorSettingsMarker>();
        if (marker != null)
        {
            settings.colorHex = marker.colorHex;
            settings.applyGlobalColor = marker.applyGlobalColor;
            settings.partColors = ClonePartColors(marker.partColors);
            settings.partVisibilities = ClonePartVisibilities(marker.partVisibilities);
            settings.modelParts = CloneModelParts(marker.modelParts);
            settings.damage = marker.damage;
            settings.cooldown = marker.cooldown;
            settings.meleeForce = marker.meleeForce;
            settings.overrideMeleeForce = marker.overrideMeleeForce;
            settings.projectileDamage = marker.projectileDamage;
            settings.projectileSpeed = marker.projectileSpeed;
            settings.projectileGravity = marker.projectileGravity;
            settings.projectileDrag = marker.projectileDrag;
            settings.projectileRange = marker.projectileRange;
            settings.applyProjectileSettings = marker.applyProjectileSettings;
            settings.originalProjectileName = marker.originalProjectileName ?? string.Empty;
            settings.replacementProjectileName = marker.replacementProjectileName ?? string.Empty;
            settings.projectileColorHex = marker.projectileColorHex ?? "FFFFFF";
            settings.projectileColorBrightness = marker.projectileColorBrightness;
            settings.applyProjectileColor = marker.applyProjectileColor;
            settings.projectileModelInvisible = marker.projectileModelInvisible;
            settings.projectileParticleInvisible = marker.projectileParticleInvisible;
            settings.projectileCount = Mathf.Clamp(marker.projectileCount, 1, 20);
            settings.projectileSize = Mathf.Clamp(marker.projectileSize, 0.1f, 10f);
            settings.replacementEffectName = marker.replacementEffectName ?? string.Empty;
            settings.replacementExplosionName = marker.replacementExplosionName ?? string.Empty;
            settings.effectColorHex = marker.effectColorHex ?? "FFFFFF";
            settings.effectColorBrightness = marker.effectColorBrightness;
            settings.applyEffectColor = marker.applyEffectColor;
            settings.effectModeAlways = marker.effectModeAlways;
            settings.disableOriginalHitFx = marker.disableOriginalHitFx;
            settings.disableOriginalAbility = marker.disableOriginalAbility;
            settings.rootPositionOffset = marker.rootPositionOffset;
            settings.rootEulerAngles = marker.rootEulerAngles;
            settings.hasRootTransform = marker.hasRootTransform;
            settings.invisibleMode = marker.invisibleMode;
            settings.weaponScale = marker.weaponScale;
            settings.effectScale = marker.effectScale;

            // Without a melee override, the stored swing force is swapped for the curveForce of
            // the source weapon named on the marker. If nothing is read, or the lookup throws, the
            // marker's value stays and the error is only logged at debug level.
            if (!marker.overrideMeleeForce && !string.IsNullOrEmpty(marker.sourceName))
            {
                try
                {
                    GameObject source = FindWeaponSource(marker.sourceName, GetLandfallContentDatabase(), null);
                    Component sourceMelee = GetComponentByTypeNameInChildren(source, "MeleeWeapon");
                    float nativeForce;
                    if (TryReadFloatMember(sourceMelee, "curveForce", out nativeForce)) settings.meleeForce = nativeForce;
                }
                catch (Exception ex)
                {
                    Logger.LogDebug("Native swing-force lookup skipped: " + ex.Message);
                }
            }

            settings.schemaVersion = 15;
            return settings;
        }

        // Each stock value is read only if its component and member are found; otherwise the
        // WeaponSettings default for that field stays.
        Component collision = GetComponentByTypeNameInChildren(root, "CollisionWeapon");
        float numeric;
        if (TryReadFloatMember(collision, "damage", out numeric)) settings.damage = numeric;

        Component weapon = GetComponentByTypeNameInChildren(root, "Weapon");
        if (TryReadFloatMember(weapon, "internalCooldown", out numeric)) settings.cooldown = numeric;

        Component melee = GetComponentByTypeNameInChildren(root, "MeleeWeapon");
        if (TryReadFloatMember(melee, "curveForce", out numeric)) settings.meleeForce = numeric;

        // Finding a projectile turns applyProjectileSettings on. Speed is the length of
        // selfImpulse, so (0, 3, 4) gives 5; range is not read here.
        ProjectileReference projectileReference = FindProjectileReference(root);
        if (projectileReference != null && projectileReference.projectile != null)
        {
            settings.originalProjectileName = projectileReference.projectile.name;
            settings.applyProjectileSettings = true;
            Component projectileCollision = GetComponentByTypeNameInChildren(projectileReference.projectile, "CollisionWeapon");
            if (TryReadFloatMember(projectileCollision, "damage", out numeric)) settings.projectileDamage = numeric;
            Component projectileMove = GetComponentByTypeNameInChildren(projectileReference.projectile, "MoveTransform");
            if (TryReadFloatMember(projectileMove, "gravity", out numeric)) settings.projectileGravity = numeric;
            if (TryReadFloatMember(projectileMove, "drag", out numeric)) settings.projectileDrag = numeric;
            Vector3 impulse;
            if (TryReadVector3Member(projectileMove, "selfImpulse", out impulse)) settings.projectileSpeed = impulse.magnitude;
        }

        return settings;
    }

    /// <summary>
    /// Rounds each channel to 0–255 and writes two upper-case hex digits, ignoring alpha. (1, 0.5,
    /// 0) gives "FF8000", and HDR values above 1 are capped at "FF".
    /// </summary>
    string ColorToHex(Color color)
    {
        int r = Mathf.Clamp(Mathf.RoundToInt(color.r * 255f), 0, 255);
        int g = Mathf.Clamp(Mathf.RoundToInt(color.g * 255f), 0, 255);
        int b = Mathf.Clamp(Mathf.RoundToInt(color.b * 255f), 0, 255);
        return r.ToString("X2") + g.ToString("X2") + b.ToString("X2");
    }

    /// <summary>
    /// Sets value to 0 and returns false when the member is missing. Convert.ToSingle accepts ints,
    /// doubles, bools and invariant numeric strings; anything that throws on conversion also
    /// returns false.
    /// </summary>
    bool TryReadFloatMember(object target, string name, out float value)
    {
        value = 0f;
        object raw = GetMemberValue(target, name);
        if (raw == null) return false;
        try
        {
            value = Convert.ToSingle(raw, CultureInfo.InvariantCulture);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Accepts only a boxed Vector3; any other member type returns false and leaves the vector at
    /// zero.
    /// </summary>
    bool TryReadVector3Member(object target, string name, out Vector3 value)
    {
        value = Vector3.zero;
        object raw = GetMemberValue(target, name);
        if (!(raw is Vector3)) return false;
        value = (Vector3)raw;
        return true;
    }

    /// <summary>
    /// Writes settings onto a weapon object: marker, scale and transform, model parts and colours,
    /// weapon numbers, projectile replacement or cloning, then effects and visibility. It also
    /// alters the passed settings, since the resolved original projectile name and clamped scales
    /// are written back into them.
    /// </summary>
    void ApplySettingsToObject(GameObject root, WeaponSettings settings, bool cloneProjectile)
    {
        if (root == null || settings == null) return;

        WeaponEditorSettingsMarker marker = root.GetComponent<WeaponEditorSettingsMarker>();
        if (marker == null) marker = root.AddComponent<WeaponEditorSettingsMarker>();
        // The original projectile name is taken from the marker first, then the settings, then the
        // weapon's current projectile. The editor prefix is stripped, so
        // "WeaponEditorProjectile_Arrow" is recorded as "Arrow".
        string originalProjectileName = marker.originalProjectileName;
        if (string.IsNullOrEmpty(originalProjectileName)) originalProjectileName = settings.originalProjectileName;
        if (string.IsNullOrEmpty(originalProjectileName))
        {
            ProjectileReference existingProjectile = FindProjectileReference(root);
            if (existingProjectile != null && existingProjectile.projectile != null) originalProjectileName = existingProjectile.projectile.name;
        }
        if (!string.IsNullOrEmpty(originalProjectileName) && originalProjectileName.StartsWith("WeaponEditorProjectile_", StringComparison.Ordinal))
            originalProjectileName = originalProjectileName.Substring("WeaponEditorProjectile_".Length);
        settings.originalProjectileName = originalProjectileName ?? string.Empty;
        // The base scale is captured only once, or again if it was zero, so repeated applies do
        // not compound. With a base of 1, weaponScale 2 gives 2, and a later apply at 1.5 gives
        // 1.5, not 3.
        if (!marker.hasBaseScale || marker.baseScale == Vector3.zero)
        {
            marker.baseScale = root.transform.localScale;
            marker.hasBaseScale = true;
        }
        settings.weaponScale = ClampUserScale(settings.weaponScale);
        settings.effectScale = ClampUserScale(settings.effectScale);
        marker.weaponScale = settings.weaponScale;
        marker.effectScale = settings.effectScale;
        marker.Apply(settings);
        // This is set after marker.Apply so that the resolved name is what the marker keeps.
        marker.originalProjectileName = settings.originalProjectileName ?? string.Empty;
        root.transform.localScale = marker.baseScale * settings.weaponScale;
        if (settings.hasRootTransform)
        {
            root.transform.localPosition = settings.rootPositionOffset;
            root.transform.localEulerAngles = settings.rootEulerAngles;
        }

        // Generated VFX clones are cleared before parts, colours and effects are rebuilt, so each
        // apply starts from the same hierarchy.
        ClearGeneratedVfxClones(root);
        ApplyModelPartsToObject(root, settings.modelParts);
        // The global tint covers every renderer, inactive ones included, and is skipped entirely
        // when the hex does not parse. Renderer.materials gives the renderer its own material
        // instances.
        if (settings.applyGlobalColor)
        {
            Color tint;
            if (TryParseHexColor(settings.colorHex, out tint))
            {
                Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
                foreach (Renderer renderer in renderers)
                {
                    if (renderer == null) continue;
                    try
                    {
                        Material[] materials = renderer.materials;
                        foreach (Material material in materials) SetMaterialColor(material, tint);
                    }
                    catch (Exception ex)
                    {
                        Logger.LogDebug("Color apply skipped: " + ex.Message);
                    }
                }
            }
        }
        // Per-part colours run after the global tint.
        ApplyPartColorSettings(root, settings.partColors);

        Component collision = GetComponentByTypeNameInChildren(root, "CollisionWeapon");
        Component range = GetComponentByTypeNameInChildren(root, "RangeWeapon");
        Component weapon = GetComponentByTypeNameInChildren(root, "Weapon");
        Component melee = GetComponentByTypeNameInChildren(root, "MeleeWeapon");
        // When a RangeWeapon is present, contact damage and melee damage and swing force are
        // zeroed and settings.damage is not used. Otherwise damage is written, and swing force
        // only when the override is on.
        SetNumericMember(weapon, "internalCooldown", settings.cooldown);
        if (range != null)
        {
            SetNumericMember(collision, "damage", 0f);
            if (melee != null)
            {
                SetNumericMember(melee, "damage", 0f);
                SetNumericMember(melee, "curveForce", 0f);
            }
        }
        else
        {
            SetNumericMember(collision, "damage", settings.damage);
            if (settings.overrideMeleeForce) SetNumericMember(melee, "curveForce", Mathf.Clamp(settings.meleeForce, 0f, MaximumEditableScale));
        }

        // A projectile of the weapon's own is needed only for a replacement explosion or for
        // disabling the original hit effects.
        bool needsProjectileClone = !string.IsNullOrEmpty(settings.replacementExplosionName) || settings.disableOriginalHitFx;
        ProjectileReference projectileReference = FindProjectileReference(root);
        // A replacement name takes priority; an empty one falls back to the original projectile.
        string selectedProjectileName = !string.IsNullOrEmpty(settings.replacementProjectileName)
            ? settings.replacementProjectileName
            : (settings.originalProjectileName ?? string.Empty);
        // An existing editor clone is a projectile under this root whose name has the editor
        // prefix. It is kept only when a clone is still needed and its base name matches the
        // selected projectile, case-insensitively, so "WeaponEditorProjectile_Arrow" survives a
        // selection of "arrow".
        bool hasExistingEditorClone = projectileReference != null && projectileReference.projectile != null
            && projectileReference.projectile.transform.IsChildOf(root.transform)
            && projectileReference.projectile.name.StartsWith("WeaponEditorProjectile_", StringComparison.Ordinal);
        string existingProjectileBaseName = hasExistingEditorClone
            ? projectileReference.projectile.name.Substring("WeaponEditorProjectile_".Length)
            : string.Empty;
        bool preserveExistingClone = needsProjectileClone
            && hasExistingEditorClone
            && !string.IsNullOrEmpty(selectedProjectileName)
            && string.Equals(existingProjectileBaseName, selectedProjectileName, StringComparison.OrdinalIgnoreCase);
        // This flag decides whether the current clone escapes ClearGeneratedProjectileClones
        // below; every failure branch sets it to whether such a clone exists.
        bool projectileClonePrepared = preserveExistingClone;

        if (!string.IsNullOrEmpty(selectedProjectileName))
        {
            // The reference is reassigned only when it currently holds an editor clone or a
            // projectile with a different name. A missing prefab, a missing field or a type
            // mismatch only logs a warning and leaves the reference as it was.
            GameObject replacement = FindCatalogProjectile(selectedProjectileName);
            if (replacement == null)
            {
                Logger.LogWarning("Projectile prefab not found: " + selectedProjectileName + ". Keeping the current projectile reference.");
                projectileClonePrepared = hasExistingEditorClone;
            }
            else if (projectileReference == null)
            {
                Logger.LogWarning("Cannot replace projectile on this weapon: no valid RangeWeapon projectile field was found.");
            }
            else if (!preserveExistingClone && (hasExistingEditorClone || !string.Equals(projectileReference.projectile.name, selectedProjectileName, StringComparison.OrdinalIgnoreCase)))
            {
                object convertedProjectile = ConvertProjectileReference(projectileReference.field.FieldType, replacement);
                if (convertedProjectile != null)
                {
                    try
                    {
                        // The projectile field is written by reflection on its owner; an exception
                        // leaves the old reference and keeps any existing clone.
                        projectileReference.field.SetValue(projectileReference.owner, convertedProjectile);
                        projectileReference.projectile = replacement;
                    }
                    catch (Exception ex)
                    {
                        Logger.LogWarning("Could not assign projectile '" + selectedProjectileName + "': " + ex.Message);
                        projectileClonePrepared = hasExistingEditorClone;
                    }
                }
                else
                {
                    Logger.LogWarning("Selected projectile '" + selectedProjectileName + "' does not match the weapon's projectile field type.");
                    projectileClonePrepared = hasExistingEditorClone;
                }
            }
        }
        else
        {
            projectileClonePrepared = hasExistingEditorClone;
        }

        // Every prefixed clone under the root is destroyed except the one marked as prepared;
        // passing null removes them all.
        ClearGeneratedProjectileClones(root, projectileClonePrepared && projectileReference != null ? projectileReference.projectile : null);

        // A fresh copy is made only when asked through cloneProjectile, when a copy is needed, and
        // when the reference does not already point inside this root.
        if (projectileReference != null
            && projectileReference.projectile != null
            && cloneProjectile
            && needsProjectileClone
            && !projectileReference.projectile.transform.IsChildOf(root.transform))
        {
            GameObject source = projectileReference.projectile;
            // The copy is parented under the weapon with its local transform kept, named with the
            // editor prefix, and given the source's local scale. If the field cannot take it, the
            // copy is destroyed.
            GameObject clone = UnityEngine.Object.Instantiate(source, root.transform, false);
            clone.name = "WeaponEditorProjectile_" + source.name;
            clone.transform.localScale = source.transform.localScale;
            object convertedProjectile = ConvertProjectileReference(projectileReference.field.FieldType, clone);
            if (convertedProjectile != null)
            {
                projectileReference.field.SetValue(projectileReference.owner, convertedProjectile);
                projectileReference.projectile = clone;
                if (settings.disableOriginalHitFx) ClearHitFxReferences(clone);
            }
            else
            {
                UnityEngine.Object.Destroy(clone);
                Logger.LogWarning("Projectile reference could not be changed to the custom copy.");
            }
        }

        // This also covers a preserved clone, which the block above skips because it is already
        // under the root.
        if (settings.disableOriginalHitFx && projectileReference != null && projectileReference.projectile != null
            && projectileReference.projectile.transform.IsChildOf(root.transform))
            ClearHitFxReferences(projectileReference.projectile);

        // Effects, invisible mode and part visibility run last, after the model parts and
        // projectile changes above.
        ApplyVfxSettingsToObject(root, settings);
        ApplyInvisibleModeToObject(root, settings.invisibleMode);
        ApplyPartVisibilitySettings(root, settings.partVisibilities);
    }

    /// <summary>
    /// Walks the root's direct children from last to first and destroys each whose name starts with
    /// the editor projectile prefix, sparing keepProjectile. Deeper descendants are not checked.
    /// </summary>
    void ClearGeneratedProjectileClones(GameObject root, GameObject keepProjectile)
    {
        if (root == null) return;
        for (int i = root.transform.childCount - 1; i >= 0; i--)
        {
            Transform child = root.transform.GetChild(i);
            if (child == null || child.gameObject == keepProjectile) continue;
            if (!child.name.StartsWith("WeaponEditorProjectile_", StringComparison.Ordinal)) continue;
            UnityEngine.Object.Destroy(child.gameObject);
        }
    }
}
