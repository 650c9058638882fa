/*
 * Lets the user pick one material slot on a preview weapon model, give it a palette base colour
 * and a brightness multiplier, see the result live, and record it as a per-slot entry keyed by a
 * sibling-index path and material index. RefreshColorPartChoices rebuilds the slot list and one
 * button per slot. SelectColorPart loads the slot's saved or live colour into the shared picker
 * state: selected indexes, base colour, brightness. Palette clicks and slider moves then go
 * through ApplySelectedColorToMaterial, which writes the material, upserts the record and
 * schedules a draft save. ApplyColorSettingsToObject later replays such records onto any object
 * with the same hierarchy shape, and CloseColorPicker tears the UI down and resets the state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using BepInEx;
using HarmonyLib;

public partial class WeaponEditor : BaseUnityPlugin
{
    private void SelectPaletteColor(int index)
    {
        // An out-of-range index changes nothing, including the -1 that FindNearestPaletteColor
        // returns for an empty palette.
        if (index < 0 || index >= colorPaletteColors.Count) return;
        selectedPaletteIndex = index;
        selectedBaseColor = colorPaletteColors[index];
        RefreshColorPaletteHighlight();
        // A palette click takes effect at once: the material is tinted, the record is updated and
        // a save is scheduled.
        ApplySelectedColorToMaterial();
    }

    private void OnColorBrightnessChanged()
    {
        // SelectColorPart raises this flag while it moves the slider itself, so loading a slot is
        // not treated as a user edit that re-applies and re-saves its colour.
        if (refreshingColorPicker) return;
        // With no slider, the stored brightness is kept, but the label and material are still
        // refreshed.
        if (colorBrightnessSlider != null) selectedColorBrightness = SliderValueToBrightness(colorBrightnessSlider.value);
        UpdateColorBrightnessValueLabel();
        ApplySelectedColorToMaterial();
    }

    private void UpdateColorBrightnessValueLabel()
    {
        // Invariant culture keeps a dot as the decimal mark whatever the locale, e.g. "1.50×".
        if (colorBrightnessValueText != null) colorBrightnessValueText.text = selectedColorBrightness.ToString("0.00", CultureInfo.InvariantCulture) + "×";
    }

    private void ApplySelectedColorToMaterial()
    {
        // Nothing is applied during a programmatic refresh or with no valid slot, e.g. index -1
        // after closing or when the list is empty.
        if (refreshingColorPicker || selectedColorPartIndex < 0 || selectedColorPartIndex >= colorPartChoices.Count) return;
        ColorPartChoice choice = colorPartChoices[selectedColorPartIndex];
        // Rows for renderers without material slots (index -1) or for untintable materials (empty
        // property) are shown, but editing them is refused here.
        if (choice == null || choice.materialIndex < 0 || string.IsNullOrEmpty(choice.colorProperty))
        {
            UpdateStatus("Selected material slot has no supported color property; listed for inspection only.");
            return;
        }

        // The brightened colour is used only for the swatch. The material helper gets the base
        // colour and brightness separately so that it can also drive emission.
        Color displayed = MultiplyColorBrightness(selectedBaseColor, selectedColorBrightness);
        SetRendererMaterialColorWithGlow(choice.renderer, choice.materialIndex, choice.colorProperty, selectedBaseColor, selectedColorBrightness);
        // The record keeps the unbrightened base hex and the multiplier apart. Editing the same
        // renderer path and material index again overwrites that entry instead of adding one.
        UpsertPartColor(workingPartColors, choice.rendererPath, choice.materialIndex, choice.colorProperty, ColorToHex(selectedBaseColor), selectedColorBrightness);
        UpdatePickerSwatch(displayed);
        // UpdatePickerSwatch has just written the brightened colour's hex. This line replaces it
        // with the base colour's hex, so the label always shows the unscaled value.
        if (colorPickerHexText != null) colorPickerHexText.text = "#" + ColorToHex(selectedBaseColor);
        UpdateStatus("Color updated: " + ColorToHex(selectedBaseColor) + " @ " + selectedColorBrightness.ToString("0.00", CultureInfo.InvariantCulture) + "×");

        ScheduleCurrentWeaponDraftSave();
    }

    /// <summary>
    /// Picks the palette entry with the smallest squared RGB distance, ignoring alpha. Input
    /// channels are clamped to 0..1 first, so (1.4, 0, 0) compares as pure red: distance 0 to (1,
    /// 0, 0) against 2 to white. The strict comparison keeps the earlier index on ties.
    /// </summary>
    private int FindNearestPaletteColor(Color color)
    {
        if (colorPaletteColors.Count == 0) return -1;
        float r = Mathf.Clamp01(color.r), g = Mathf.Clamp01(color.g), b = Mathf.Clamp01(color.b);
        float best = float.MaxValue;
        int bestIndex = 0;
        for (int i = 0; i < colorPaletteColors.Count; i++)
        {
            Color c = colorPaletteColors[i];
            float dr = r - c.r, dg = g - c.g, db = b - c.b;
            float d = dr * dr + dg * dg + db * db;
            if (d < best)
            {
                best = d;
                bestIndex = i;
            }
        }
        return bestIndex;
    }

    /// <summary>
    /// The selected palette swatch gets an orange background and is scaled up 8%. The others are
    /// dark at normal scale. A selectedPaletteIndex of -1 highlights none.
    /// </summary>
    private void RefreshColorPaletteHighlight()
    {
        for (int i = 0; i < colorPaletteButtons.Count; i++)
        {
            Button button = colorPaletteButtons[i];
            if (button == null) continue;
            Image image = button.GetComponent<Image>();
            if (image != null) image.color = i == selectedPaletteIndex ? new Color(1f, 0.61f, 0.12f, 1f) : new Color(0.035f, 0.04f, 0.045f, 1f);
            button.transform.localScale = i == selectedPaletteIndex ? Vector3.one * 1.08f : Vector3.one;
        }
    }

    private void RefreshColorPartChoices()
    {
        // The list is cleared before any early return, so a failed refresh leaves no choices and
        // ApplySelectedColorToMaterial rejects every index.
        colorPartChoices.Clear();

        // Re-find the ColorPickerPartsViewport/ColorPickerPartsContent hierarchy at refresh time so
        // the material buttons live inside the visible scroll viewport and keep layout.
        if (colorPickerPanel != null)
        {
            Transform viewport = colorPickerPanel.transform.Find("ColorPickerPartsViewport");
            if (viewport != null)
            {
                Transform partsContent = viewport.Find("ColorPickerPartsContent");
                if (partsContent != null)
                {
                    colorPickerPartsContent = partsContent;
                    colorPickerPartsContentRect = partsContent as RectTransform;
                }
                // The ScrollRect is looked up from the viewport even when the content child is not
                // found.
                colorPickerPartsScroll = viewport.GetComponent<ScrollRect>();
            }

            Transform selectedLabel = colorPickerPanel.transform.Find("SelectedPartLabel");
            if (selectedLabel != null) colorPickerPartText = selectedLabel.GetComponent<Text>();
        }

        // Either freshly found content or a reference kept from an earlier refresh passes this
        // check.
        if (colorPickerPartsContent == null || colorPickerPartsContentRect == null)
        {
            Logger.LogWarning("Color Lab could not find ColorPickerPartsContent in the panel hierarchy.");
            UpdateStatus("Color Lab UI error: material-list area missing. Close and reopen Color Lab.");
            return;
        }

        // Children are destroyed from the last index down. Destroy is deferred to the end of the
        // frame, so each old row is unparented first and the highlight's child indexes match the
        // new rows.
        for (int i = colorPickerPartsContent.childCount - 1; i >= 0; i--)
        {
            Transform old = colorPickerPartsContent.GetChild(i);
            old.SetParent(null, false);
            Destroy(old.gameObject);
        }

        // The old rows are already gone at this point, so with no preview the list stays empty and
        // the selection is cleared.
        if (previewModel == null)
        {
            selectedColorPartIndex = -1;
            if (colorPickerPartText != null) colorPickerPartText.text = "Select a weapon first";
            UpdateStatus("Status: Select a weapon before listing material slots");
            return;
        }

        // The true argument also includes renderers on inactive children, so hidden parts get rows
        // too.
        Renderer[] renderers = previewModel.GetComponentsInChildren<Renderer>(true);
        foreach (Renderer renderer in renderers)
        {
            if (renderer == null) continue;
            Material[] mats;
            // Listing reads sharedMaterials so that no per-renderer material copies are made. A
            // throw is treated like a renderer with no slots.
            try { mats = renderer.sharedMaterials; }
            catch { mats = new Material[0]; }
            // The path is computed once per renderer and shared by all of its slots. It is the key
            // later matched by FindPartColor.
            string relativePath = GetRelativeRendererPath(previewModel, renderer.transform);
            if (mats == null || mats.Length == 0)
            {
                colorPartChoices.Add(new ColorPartChoice { renderer = renderer, rendererPath = relativePath, materialIndex = -1, colorProperty = string.Empty, displayName = renderer.gameObject.name + "  /  (no material slots)" });
                continue;
            }
            for (int i = 0; i < mats.Length; i++)
            {
                Material mat = mats[i];
                // With no preferred name, the fixed property list is tried first, then shader
                // reflection. A null material yields an empty property.
                string colorProperty = FindColorProperty(mat, string.Empty);
                string matName = mat != null ? mat.name : "(Missing Material)";
                string unsupported = string.IsNullOrEmpty(colorProperty) ? "  (not tintable)" : string.Empty;
                ColorPartChoice part = new ColorPartChoice();
                part.renderer = renderer;
                part.rendererPath = relativePath;
                part.materialIndex = i;
                part.colorProperty = colorProperty;
                // Produces names like "Barrel  /  Metal  [1]  (not tintable)", with the index
                // telling apart repeated material names.
                part.displayName = renderer.gameObject.name + "  /  " + matName + "  [" + i + "]" + unsupported;
                colorPartChoices.Add(part);
            }
        }

        if (colorPickerPartsContentRect != null)
        {
            colorPickerPartsContentRect.anchoredPosition = Vector2.zero;
            // Rows are 32 units apart with 8 units of padding, e.g. 5 choices → 168. The next line
            // sets the same height with a floor of 50, so an empty list still gets 50 instead of
            // 8.
            colorPickerPartsContentRect.sizeDelta = new Vector2(0f, Mathf.Max(0f, colorPartChoices.Count * 32f + 8f));
            colorPickerPartsContentRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Max(50f, colorPartChoices.Count * 32f + 8f));
        }
        // Buttons are created in choice order, so child i is choice i.
        // RefreshColorPartButtonHighlight depends on that.
        for (int i = 0; i < colorPartChoices.Count; i++) CreateColorPartButton(i);
        // Forces layout before the ScrollRect is rewired and scrolled, so the new content size is
        // used.
        Canvas.ForceUpdateCanvases();
        if (colorPickerPartsScroll != null)
        {
            colorPickerPartsScroll.content = colorPickerPartsContentRect;
            colorPickerPartsScroll.viewport = colorPickerPartsScroll.GetComponent<RectTransform>();
            // A vertical position of 1 scrolls to the top row.
            colorPickerPartsScroll.verticalNormalizedPosition = 1f;
        }

        Logger.LogInfo("WeaponEditor Color Lab enumerated " + colorPartChoices.Count + " renderer/material-slot entries from preview " + (previewModel != null ? previewModel.name : "<null>"));

        if (colorPartChoices.Count == 0)
        {
            selectedColorPartIndex = -1;
            if (colorPickerPartText != null) colorPickerPartText.text = "No renderer/material slots found";
            // This informational label becomes the only child of the content. The selection is -1,
            // so no highlight index points at it.
            if (colorPickerPartsContent != null)
                CreateLabel(colorPickerPartsContent, "NoMaterialRows", "No renderer or material slots found in this weapon preview. Check BepInEx log.", new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -22f), new Vector2(360f, 54f), 12, new Color(0.22f, 0.22f, 0.22f, 1f), TextAnchor.MiddleCenter);
            UpdateStatus("Status: No renderers found in selected weapon hierarchy");
            return;
        }

        // A previous selection is kept if it is still in range, otherwise the first row is chosen.
        // After a weapon change the kept index may name a different slot.
        if (selectedColorPartIndex < 0 || selectedColorPartIndex >= colorPartChoices.Count) selectedColorPartIndex = 0;
        SelectColorPart(selectedColorPartIndex);
        // Scrolls back to the top after SelectColorPart, in case selecting moved the view.
        if (colorPickerPartsScroll != null) colorPickerPartsScroll.verticalNormalizedPosition = 1f;
    }

    private void CreateColorPartButton(int index)
    {
        ColorPartChoice part = colorPartChoices[index];
        GameObject item = new GameObject("MaterialChoice_" + index);
        item.transform.SetParent(colorPickerPartsContent, false);
        RectTransform rt = item.AddComponent<RectTransform>();
        rt.anchorMin = new Vector2(0f, 1f);
        rt.anchorMax = new Vector2(1f, 1f);
        rt.pivot = new Vector2(0.5f, 1f);
        // Anchored to the top: row i sits at y = -5 - 32i and is 28 tall, leaving a 4-unit gap,
        // e.g. row 2 at -69.
        rt.anchoredPosition = new Vector2(0f, -5f - index * 32f);
        // A width delta of -12 makes each row 12 units narrower than the content it stretches
        // across.
        rt.sizeDelta = new Vector2(-12f, 28f);

        Image image = item.AddComponent<Image>();
        // The selected row is blue and the others alternate two stripe shades by parity. These are
        // the same colours RefreshColorPartButtonHighlight uses.
        image.color = index == selectedColorPartIndex ? new Color(0.18f, 0.35f, 0.51f, 1f) : (index % 2 == 0 ? new Color(0.125f, 0.150f, 0.190f, 1f) : new Color(0.100f, 0.125f, 0.160f, 1f));
        ApplyRoundedCorners(image);
        Button button = item.AddComponent<Button>();
        button.targetGraphic = image;

        // Each row's listener is bound to its own choice index.
        int capturedIndex = index;
        button.onClick.AddListener(() => SelectColorPart(capturedIndex));

        Text label = CreateLabel(item.transform, "Label", part.displayName, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, 11, new Color(0.90f, 0.93f, 0.97f, 1f), TextAnchor.MiddleLeft);
        RectTransform labelRt = label.GetComponent<RectTransform>();
        labelRt.offsetMin = new Vector2(8f, 1f);
        labelRt.offsetMax = new Vector2(-6f, -1f);
        // Long names run past the row edge instead of wrapping onto a second line.
        label.horizontalOverflow = HorizontalWrapMode.Overflow;
    }

    private void SelectColorPart(int index)
    {
        if (index < 0 || index >= colorPartChoices.Count) return;
        selectedColorPartIndex = index;
        ColorPartChoice choice = colorPartChoices[index];
        if (colorPickerPartText != null) colorPickerPartText.text = choice.displayName;

        Color color;
        float brightness = 1f;
        // A saved record for the same renderer path and material index takes priority over the
        // material's live colour.
        WeaponEditorPartColor saved = FindPartColor(workingPartColors, choice.rendererPath, choice.materialIndex);
        Material currentMaterial = null;
        try
        {
            // The current material is read from sharedMaterials. Any failure leaves it null, which
            // makes the property resolve to empty.
            if (choice.renderer != null && choice.materialIndex >= 0)
            {
                Material[] mats = choice.renderer.sharedMaterials;
                if (choice.materialIndex < mats.Length) currentMaterial = mats[choice.materialIndex];
            }
        }
        catch { }
        // The saved property name is preferred, then the choice's own, each checked against the
        // current material. A missing material turns the slot uneditable.
        choice.colorProperty = FindColorProperty(currentMaterial, saved != null ? saved.colorProperty : choice.colorProperty);

        // Brightness is restored only from a record whose hex parses. Otherwise the live material
        // colour becomes the base colour at brightness 1.
        if (saved != null && TryParseHexColor(saved.colorHex, out color))
        {
            brightness = NormalizeColorBrightness(saved.brightnessMultiplier);
        }
        else
        {
            color = GetMaterialColor(choice.renderer, choice.materialIndex, choice.colorProperty);
        }

        selectedBaseColor = color;
        selectedColorBrightness = brightness;
        // The palette highlight marks the nearest entry, not necessarily an exact match.
        selectedPaletteIndex = FindNearestPaletteColor(selectedBaseColor);
        // The flag brackets the programmatic slider change so that OnColorBrightnessChanged
        // returns early if it fires.
        refreshingColorPicker = true;
        if (colorBrightnessSlider != null) colorBrightnessSlider.value = BrightnessToSliderValue(selectedColorBrightness);
        refreshingColorPicker = false;
        UpdateColorBrightnessValueLabel();
        RefreshColorPaletteHighlight();
        Color displayed = MultiplyColorBrightness(selectedBaseColor, selectedColorBrightness);
        // Re-applies a saved colour so that its brightness also restores its emission glow on the
        // preview. A slot with no saved colour keeps its material, glow included.
        if (saved != null && !string.IsNullOrEmpty(choice.colorProperty) && choice.materialIndex >= 0) SetRendererMaterialColorWithGlow(choice.renderer, choice.materialIndex, choice.colorProperty, selectedBaseColor, selectedColorBrightness);
        UpdatePickerSwatch(displayed);
        if (colorPickerHexText != null) colorPickerHexText.text = "#" + ColorToHex(selectedBaseColor);
        RefreshColorPartButtonHighlight();
        RefreshInvisibleModeButtons();
        // Untintable slots can still be selected. They only get this status note.
        if (string.IsNullOrEmpty(choice.colorProperty) || choice.materialIndex < 0) UpdateStatus("Material slot listed, but this slot has no supported color property to edit.");
    }

    private void RefreshColorPartButtonHighlight()
    {
        if (colorPickerPartsContent == null) return;
        for (int i = 0; i < colorPickerPartsContent.childCount; i++)
        {
            Transform child = colorPickerPartsContent.GetChild(i);
            Image image = child.GetComponent<Image>();
            Text text = child.GetComponentInChildren<Text>(true);
            bool selected = i == selectedColorPartIndex;
            // Child index is compared with the selected choice index, which holds because
            // RefreshColorPartChoices unparents old rows before creating new ones.
            if (image != null) image.color = selected ? new Color(0.18f, 0.35f, 0.51f, 1f) : (i % 2 == 0 ? new Color(0.125f, 0.150f, 0.190f, 1f) : new Color(0.100f, 0.125f, 0.160f, 1f));
            if (text != null) text.color = new Color(0.90f, 0.93f, 0.97f, 1f);
        }
    }

    private void UpdatePickerSwatch(Color color)
    {
        if (colorPickerSwatch != null)
        {
            // Channels are clamped for display and alpha is forced to 1, so brightened or
            // transparent colours still show as a solid swatch.
            colorPickerSwatch.color = new Color(Mathf.Clamp01(color.r), Mathf.Clamp01(color.g), Mathf.Clamp01(color.b), 1f);
        }
        if (colorPickerHexText != null) colorPickerHexText.text = "#" + ColorToHex(color);
    }

    private float NormalizeColorBrightness(float value)
    {
        // NaN, infinities, zero and negatives all fall back to the neutral 1, not to the 0.1
        // floor. Other values are clamped, e.g. 0.05 → 0.1, 25 → 10, -3 → 1.
        if (float.IsNaN(value) || float.IsInfinity(value) || value <= 0f) return 1f;
        return Mathf.Clamp(value, 0.1f, 10f);
    }

    private void CloseColorPicker()
    {
        // Runs only while the picker exists. Destroying the backdrop removes the panel beneath it,
        // and every cached UI reference is nulled so later refreshes look them up afresh.
        if (colorPickerBackdrop != null)
        {
            GameObject.Destroy(colorPickerBackdrop);
            colorPickerBackdrop = null;
            colorPickerPanel = null;
            colorPickerPartsContent = null;
            colorPickerPartsContentRect = null;
            colorPickerPartsScroll = null;
            colorPaletteContainer = null;
            colorPaletteContainerRect = null;
            colorBrightnessSlider = null;
            colorBrightnessValueText = null;
            colorPickerSwatch = null;
            colorPickerHexText = null;
            colorPickerPartText = null;
            colorPartChoices.Clear();
            colorPaletteColors.Clear();
            colorPaletteButtons.Clear();
            selectedColorPartIndex = -1;
            selectedPaletteIndex = -1;
            selectedBaseColor = Color.white;
            // workingPartColors is not cleared, so recorded slot colours outlive closing the
            // picker.
            selectedColorBrightness = 1f;
        }
    }

    /// <summary>
    /// Resolution order: the preferred name if the material has it, then the first match in
    /// MaterialColorPropertyNames, then the first Color-typed shader property the material reports.
    /// An empty string means the material is untintable.
    /// </summary>
    private string FindColorProperty(Material material, string preferredProperty)
    {
        if (material == null) return string.Empty;

        if (!string.IsNullOrEmpty(preferredProperty))
        {
            // Each HasProperty call is guarded on its own, so one throwing name does not stop the
            // next candidate.
            try { if (material.HasProperty(preferredProperty)) return preferredProperty; } catch { }
        }

        foreach (string prop in MaterialColorPropertyNames)
        {
            try { if (material.HasProperty(prop)) return prop; } catch { }
        }

        // Some materials may use a shader-specific color property that the fixed
        // list does not know about. Reflection keeps this fallback safe:
        // missing methods simply leave the material unsupported.
        try
        {
            Shader shader = material.shader;
            if (shader != null)
            {
                Type shaderType = typeof(Shader);
                // The shader property API is reached by reflection. If any of the three methods is
                // absent, the lookup is skipped and an empty string is returned.
                MethodInfo getCount = shaderType.GetMethod("GetPropertyCount", BindingFlags.Instance | BindingFlags.Public);
                MethodInfo getName = shaderType.GetMethod("GetPropertyName", BindingFlags.Instance | BindingFlags.Public, null, new Type[] { typeof(int) }, null);
                MethodInfo getType = shaderType.GetMethod("GetPropertyType", BindingFlags.Instance | BindingFlags.Public, null, new Type[] { typeof(int) }, null);
                if (getCount != null && getName != null && getType != null)
                {
                    int count = Convert.ToInt32(getCount.Invoke(shader, null));
                    for (int i = 0; i < count; i++)
                    {
                        object type = getType.Invoke(shader, new object[] { i });
                        // The property type comes back as an enum and is matched by its name
                        // "Color", ignoring case.
                        if (type == null || !string.Equals(type.ToString(), "Color", StringComparison.OrdinalIgnoreCase)) continue;
                        string candidate = getName.Invoke(shader, new object[] { i }) as string;
                        if (!string.IsNullOrEmpty(candidate) && material.HasProperty(candidate)) return candidate;
                    }
                }
            }
        }
        catch (Exception e)
        {
            Logger.LogDebug("Shader color-property reflection unavailable: " + e.Message);
        }

        return string.Empty;
    }

    private bool HasColorProperty(Material material)
    {
        return !string.IsNullOrEmpty(FindColorProperty(material, string.Empty));
    }

    /// <summary>
    /// This overload passes an empty preferred property, so the first supported colour property is
    /// used.
    /// </summary>
    private Color GetMaterialColor(Renderer renderer, int materialIndex)
    {
        return GetMaterialColor(renderer, materialIndex, string.Empty);
    }

    private Color GetMaterialColor(Renderer renderer, int materialIndex, string preferredProperty)
    {
        // Every failure path returns white: no renderer, index -1, out-of-range slot, null
        // material, no colour property, or an exception.
        if (renderer == null || materialIndex < 0) return Color.white;
        try
        {
            // renderer.materials gives this renderer its own material instances, so reads and
            // writes here do not touch the shared asset.
            Material[] mats = renderer.materials;
            if (materialIndex >= mats.Length || mats[materialIndex] == null) return Color.white;
            Material mat = mats[materialIndex];
            string prop = FindColorProperty(mat, preferredProperty);
            return string.IsNullOrEmpty(prop) ? Color.white : mat.GetColor(prop);
        }
        catch { return Color.white; }
    }

    /// <summary>
    /// Writes the colour to every listed property the material has, then to the property
    /// FindColorProperty resolves, which may repeat one already written. Returns true if at least
    /// one write succeeded.
    /// </summary>
    private bool SetMaterialColor(Material material, Color color)
    {
        if (material == null) return false;
        bool changed = false;
        foreach (string prop in MaterialColorPropertyNames)
        {
            try { if (material.HasProperty(prop)) { material.SetColor(prop, color); changed = true; } }
            catch { }
        }
        string matProp = FindColorProperty(material, string.Empty);
        if (!string.IsNullOrEmpty(matProp))
        {
            try { material.SetColor(matProp, color); changed = true; }
            catch { }
        }
        return changed;
    }

    /// <summary>
    /// Uses an empty preferred property, so the first supported colour property is written.
    /// </summary>
    private void SetRendererMaterialColor(Renderer renderer, int materialIndex, Color color)
    {
        SetRendererMaterialColor(renderer, materialIndex, string.Empty, color);
    }

    /// <summary>
    /// Unlike SetMaterialColor, only one resolved property is written. An empty resolution leaves
    /// the material untouched.
    /// </summary>
    private void SetRendererMaterialColor(Renderer renderer, int materialIndex, string preferredProperty, Color color)
    {
        if (renderer == null || materialIndex < 0) return;
        try
        {
            Material[] mats = renderer.materials;
            if (materialIndex >= mats.Length || mats[materialIndex] == null) return;
            Material mat = mats[materialIndex];
            string prop = FindColorProperty(mat, preferredProperty);
            if (string.IsNullOrEmpty(prop)) return;
            mat.SetColor(prop, color);
        }
        catch (Exception e)
        {
            Logger.LogDebug("Could not apply Color Picker material edit: " + e.Message);
        }
    }

    /// <summary>
    /// The main colour gets base × multiplier, while emission gets the base and multiplier
    /// separately. The multiplier is normalised once, so both writes see the same value.
    /// </summary>
    private void SetRendererMaterialColorWithGlow(Renderer renderer, int materialIndex, string preferredProperty, Color baseColor, float brightnessMultiplier)
    {
        if (renderer == null || materialIndex < 0) return;

        float multiplier = NormalizeColorBrightness(brightnessMultiplier);
        Color displayedColor = MultiplyColorBrightness(baseColor, multiplier);
        SetRendererMaterialColor(renderer, materialIndex, preferredProperty, displayedColor);

        try
        {
            Material[] mats = renderer.materials;
            if (materialIndex >= mats.Length || mats[materialIndex] == null) return;
            SetMaterialEmissionGlow(mats[materialIndex], baseColor, multiplier);
        }
        catch (Exception e)
        {
            Logger.LogDebug("Could not apply emission glow to selected material: " + e.Message);
        }
    }

    private void SetMaterialEmissionGlow(Material material, Color baseColor, float brightnessMultiplier)
    {
        if (material == null) return;
        float multiplier = NormalizeColorBrightness(brightnessMultiplier);
        try
        {
            if (!material.HasProperty("_EmissionColor")) return;
            // The 1.02 threshold treats brightness at or just above 1 as no glow. Emission is then
            // cleared, which also removes any glow the material had originally.
            if (multiplier > 1.02f)
            {
                // Give brightened weapon parts an actual glow: the main color is
                // lifted by the color picker, while _EmissionColor adds a
                // second lighting contribution.
                Color emission = new Color(baseColor.r * multiplier, baseColor.g * multiplier, baseColor.b * multiplier, baseColor.a);
                material.SetColor("_EmissionColor", emission);
                material.EnableKeyword("_EMISSION");
                // The realtime-emissive flag is set in its own guard, so a failure there does not
                // undo the colour and keyword already set.
                try { material.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive; } catch { }
            }
            else
            {
                material.SetColor("_EmissionColor", Color.black);
                material.DisableKeyword("_EMISSION");
            }
        }
        catch { }
    }

    private void ApplyColorSettingsToObject(GameObject root, WeaponSettings settings)
    {
        if (root == null || settings == null) return;

        Color global;
        // Global colour runs only when enabled and its hex parses. It changes main colour
        // properties but not emission.
        if (settings.applyGlobalColor && TryParseHexColor(settings.colorHex, out global))
        {
            Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
            foreach (Renderer renderer in renderers)
            {
                if (renderer == null) continue;
                try
                {
                    Material[] mats = renderer.materials;
                    foreach (Material mat in mats) SetMaterialColor(mat, global);
                }
                catch (Exception e)
                {
                    Logger.LogDebug("Global color skipped for renderer " + renderer.name + ": " + e.Message);
                }
            }
        }

        // Part colours are applied after the global colour, so per-slot entries override it on the
        // slots they name.
        ApplyPartColorSettings(root, settings.partColors);
    }

    private void ApplyPartColorSettings(GameObject root, List<WeaponEditorPartColor> partColors)
    {
        if (root == null || partColors == null) return;
        foreach (WeaponEditorPartColor part in partColors)
        {
            if (part == null) continue;
            // Paths are sibling-index chains, so they only resolve on objects whose hierarchy
            // matches the preview's shape. A path that does not resolve is skipped.
            Transform t = FindTransformByPath(root, part.rendererPath);
            if (t == null) continue;
            // Every renderer on the resolved transform gets the same material index and colour. An
            // unparsable hex skips the entry.
            Renderer[] renderers = t.GetComponents<Renderer>();
            foreach (Renderer renderer in renderers)
            {
                Color c;
                if (TryParseHexColor(part.colorHex, out c))
                    SetRendererMaterialColorWithGlow(renderer, part.materialIndex, part.colorProperty, c, NormalizeColorBrightness(part.brightnessMultiplier));
            }
        }
    }

    /// <summary>
    /// Builds the path from root down as sibling indexes joined by '/'. For example, the first
    /// child of the root's third child gives "2/0".
    /// </summary>
    private string GetRelativeRendererPath(GameObject root, Transform target)
    {
        if (root == null || target == null) return string.Empty;
        List<int> indices = new List<int>();
        Transform cur = target;
        while (cur != null && cur != root.transform)
        {
            indices.Add(cur.GetSiblingIndex());
            cur = cur.parent;
        }
        // A target outside the root's hierarchy walks up to null and also returns "", the same as
        // the root itself, which FindTransformByPath maps back to the root.
        if (cur != root.transform) return string.Empty;
        indices.Reverse();
        StringBuilder sb = new StringBuilder();
        for (int i = 0; i < indices.Count; i++)
        {
            if (i > 0) sb.Append('/');
            sb.Append(indices[i].ToString(CultureInfo.InvariantCulture));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Inverse of GetRelativeRendererPath. Any non-numeric or out-of-range segment yields null
    /// rather than a partial match.
    /// </summary>
    private Transform FindTransformByPath(GameObject root, string path)
    {
        if (root == null) return null;
        if (string.IsNullOrEmpty(path)) return root.transform;
        string[] parts = path.Split('/');
        Transform cur = root.transform;
        foreach (string part in parts)
        {
            int idx;
            if (!int.TryParse(part, out idx) || idx < 0 || idx >= cur.childCount) return null;
            cur = cur.GetChild(idx);
        }
        return cur;
    }

    private WeaponEditorPartColor FindPartColor(List<WeaponEditorPartColor> colors, string path, int materialIndex)
    {
        if (colors == null) return null;
        foreach (WeaponEditorPartColor pc in colors)
            if (pc != null && pc.materialIndex == materialIndex && string.Equals(pc.rendererPath ?? string.Empty, path ?? string.Empty, StringComparison.Ordinal)) return pc;
        return null;
    }

    /// <summary>
    /// colors must not be null: the lookup tolerates null, but the Add would then throw. The key
    /// fields are set only on creation, while the property, hex and brightness are normalised on
    /// every call.
    /// </summary>
    private void UpsertPartColor(List<WeaponEditorPartColor> colors, string path, int materialIndex, string colorProperty, string hex, float brightnessMultiplier)
    {
        WeaponEditorPartColor existing = FindPartColor(colors, path, materialIndex);
        if (existing == null)
        {
            existing = new WeaponEditorPartColor();
            existing.rendererPath = path ?? string.Empty;
            existing.materialIndex = materialIndex;
            colors.Add(existing);
        }
        existing.colorProperty = colorProperty ?? string.Empty;
        existing.colorHex = NormalizeHexColor(hex);
        existing.brightnessMultiplier = NormalizeColorBrightness(brightnessMultiplier);
    }

    /// <summary>
    /// The copy is normalised, so it can differ from its source, e.g. a stored brightness of 0
    /// comes back as 1.
    /// </summary>
    private WeaponEditorPartColor ClonePartColor(WeaponEditorPartColor source)
    {
        if (source == null) return null;
        WeaponEditorPartColor copy = new WeaponEditorPartColor();
        copy.rendererPath = source.rendererPath ?? string.Empty;
        copy.materialIndex = source.materialIndex;
        copy.colorProperty = source.colorProperty ?? string.Empty;
        copy.colorHex = NormalizeHexColor(source.colorHex);
        copy.brightnessMultiplier = NormalizeColorBrightness(source.brightnessMultiplier);
        return copy;
    }

    /// <summary>
    /// Never returns null. Null entries in the source are dropped from the copy.
    /// </summary>
    private List<WeaponEditorPartColor> ClonePartColors(List<WeaponEditorPartColor> source)
    {
        List<WeaponEditorPartColor> copy = new List<WeaponEditorPartColor>();
        if (source == null) return copy;
        foreach (WeaponEditorPartColor pc in source)
        {
            WeaponEditorPartColor clone = ClonePartColor(pc);
            if (clone != null) copy.Add(clone);
        }
        return copy;
    }

    private InputField CreateSettingRow(Transform parent, string objectName, string label, float y, string placeholder)
    {
        // The label is anchored at x 0.32 and the returned input at x 0.57, both on the same
        // vertical anchor y.
        CreateLabel(parent, objectName + "Label", label, new Vector2(.32f, y), new Vector2(.32f, y), Vector2.zero, new Vector2(100, 24), 12, new Color(.91f, .93f, .96f), TextAnchor.MiddleLeft);
        return CreateInputField(parent, objectName + "Input", placeholder, new Vector2(.57f, y), new Vector2(105, 25));
    }
}
