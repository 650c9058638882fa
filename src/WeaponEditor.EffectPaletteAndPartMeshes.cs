/*
 * Builds the effect-colour picker and resolves saved weapon parts to scene meshes that can be
 * copied. A palette click goes through SelectEffectPaletteColor, and the hue and saturation
 * sliders go through OnEffectColorPickerChanged; both routes end in
 * UpdateEffectColorPickerPreview, which sets selectedEffectBaseColor and refreshes the swatch and
 * hex fields. ApplyEffectColorPicker then turns the tint on and closes the picker, which nulls
 * every UI reference. For model parts, a saved sourceName is matched against a lazily scanned
 * candidate list, using a cache and a set of names already known to be missing, and the match is
 * rebuilt as a standalone MeshRenderer object.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public partial class WeaponEditor : BaseUnityPlugin
{
    private void CreateEffectColorPalette(Transform parent)
    {
        // Clearing both lists first means reopening the picker does not append to buttons left
        // over from a destroyed picker; -1 means no swatch is highlighted.
        effectPaletteColors.Clear();
        effectPaletteButtons.Clear();
        selectedEffectPaletteIndex = -1;

        // This makes 9 rows by 16 columns, 144 swatches. They are added row by row, so a swatch's
        // list index is row * 16 + column.
        for (int row = 0; row < 9; row++)
        for (int column = 0; column < 16; column++)
        {
            Color rainbowColor = GetStandardPaletteColor(row, column);
            effectPaletteColors.Add(rainbowColor);

            GameObject button = new GameObject("EffectPaletteColor_" + row + "_" + column);
            button.transform.SetParent(parent, false);
            RectTransform rect = button.AddComponent<RectTransform>();
            rect.anchorMin = new Vector2(0.5f, 0.770f);
            rect.anchorMax = new Vector2(0.5f, 0.770f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            // Column 0 sits at x = -161.25 and column 15 at -161.25 + 15 * 21.5 = 161.25, so the
            // grid is centred on the anchor. Each row steps 20.5 down from -18.
            rect.anchoredPosition = new Vector2(-161.25f + column * 21.5f, -18f - row * 20.5f);
            rect.sizeDelta = new Vector2(22f, 20f);

            Image frame = button.AddComponent<Image>();
            frame.color = new Color(0.035f, 0.040f, 0.052f, 1f);
            Button paletteButton = button.AddComponent<Button>();
            paletteButton.targetGraphic = frame;
            paletteButton.transition = Selectable.Transition.None;
            // Declared inside the loop body, so each lambda captures its own copy. The value is
            // the index of the colour just added, which keeps effectPaletteButtons and
            // effectPaletteColors index-aligned.
            int capturedIndex = effectPaletteColors.Count - 1;
            paletteButton.onClick.AddListener(() =>
            {
                // The colour is read from the list when the button is clicked, not when the lambda
                // is built.
                SelectEffectPaletteColor(effectPaletteColors[capturedIndex]);
            });
            effectPaletteButtons.Add(paletteButton);

            GameObject swatch = new GameObject("EffectPaletteSwatch");
            swatch.transform.SetParent(button.transform, false);
            RectTransform swatchRect = swatch.AddComponent<RectTransform>();
            swatchRect.anchorMin = Vector2.zero;
            swatchRect.anchorMax = Vector2.one;
            // The 1.3-unit inset lets the dark frame show as a border around the swatch, and that
            // border is what RefreshEffectColorPaletteHighlight recolours.
            swatchRect.offsetMin = new Vector2(1.3f, 1.3f);
            swatchRect.offsetMax = new Vector2(-1.3f, -1.3f);
            Image swatchImage = swatch.AddComponent<Image>();
            swatchImage.color = rainbowColor;
            // With raycasts off, clicks fall through the swatch to the frame Image, which is the
            // Button's target graphic.
            swatchImage.raycastTarget = false;
        }
    }

    /// <summary>
    /// Uses squared RGB distance, because only the order of the distances matters and a square root
    /// would not change it. Alpha is ignored. The strict &lt; keeps the earlier index on a tie.
    /// Example: (1,0,0) against (0.9,0.1,0) gives 0.01 + 0.01 = 0.02.
    /// </summary>
    private int FindNearestEffectPaletteColor(Color color)
    {
        // An empty palette returns -1, the same "no selection" value used elsewhere.
        if (effectPaletteColors.Count == 0) return -1;
        float best = float.MaxValue;
        int bestIndex = 0;
        for (int i = 0; i < effectPaletteColors.Count; i++)
        {
            Color swatch = effectPaletteColors[i];
            float dr = color.r - swatch.r;
            float dg = color.g - swatch.g;
            float db = color.b - swatch.b;
            float distance = dr * dr + dg * dg + db * db;
            if (distance < best)
            {
                best = distance;
                bestIndex = i;
            }
        }
        return bestIndex;
    }

    private void RefreshEffectColorPaletteHighlight()
    {
        // The nearest swatch is highlighted, not only an exact match, so a colour set from hue and
        // saturation still marks one swatch.
        selectedEffectPaletteIndex = FindNearestEffectPaletteColor(selectedEffectBaseColor);
        for (int i = 0; i < effectPaletteButtons.Count; i++)
        {
            Button button = effectPaletteButtons[i];
            if (button == null) continue;
            Image image = button.GetComponent<Image>();
            bool selected = i == selectedEffectPaletteIndex;
            // A selected frame turns orange and grows to 1.08 scale. Every other frame is reset,
            // so at most one looks selected.
            if (image != null) image.color = selected ? new Color(1f, 0.610f, 0.120f, 1f) : new Color(0.035f, 0.040f, 0.045f, 1f);
            button.transform.localScale = selected ? Vector3.one * 1.08f : Vector3.one;
        }
    }

    private void CreateEffectBrightnessControl(Transform parent)
    {
        CreateLabel(parent, "EffectBrightnessLabel", "BRIGHTNESS / GLOW ×", new Vector2(0.08f, 0.205f), new Vector2(0.36f, 0.245f), Vector2.zero, Vector2.zero, 12, new Color(0.12f, 0.13f, 0.14f, 1f), TextAnchor.MiddleLeft);
        effectBrightnessValueText = CreateLabel(parent, "EffectBrightnessValue", "1.00×", new Vector2(0.81f, 0.205f), new Vector2(0.92f, 0.245f), Vector2.zero, Vector2.zero, 12, new Color(0.12f, 0.13f, 0.14f, 1f), TextAnchor.MiddleRight);
        CreateLabel(parent, "EffectBrightnessMin", "0.1× dark", new Vector2(0.08f, 0.175f), new Vector2(0.22f, 0.200f), Vector2.zero, Vector2.zero, 9, new Color(0.18f, 0.19f, 0.20f, 1f), TextAnchor.MiddleLeft);
        CreateLabel(parent, "EffectBrightnessMax", "10× glow", new Vector2(0.78f, 0.175f), new Vector2(0.92f, 0.200f), Vector2.zero, Vector2.zero, 9, new Color(0.18f, 0.19f, 0.20f, 1f), TextAnchor.MiddleRight);
        // The empty label skips the label creation. The 0.5 starting value is replaced two lines
        // later.
        effectBrightnessSlider = CreateEffectColorSlider(parent, "EffectBrightnessSlider", "", 0.185f, 0.5f);
        effectBrightnessSlider.minValue = 0f;
        effectBrightnessSlider.maxValue = 1f;
        // The slider holds a 0..1 position rather than the multiplier itself, so values always
        // pass through BrightnessToSliderValue and SliderValueToBrightness.
        effectBrightnessSlider.value = BrightnessToSliderValue(selectedEffectBrightness);
        // The float passed by the event is ignored; OnEffectBrightnessChanged reads the slider
        // value itself.
        effectBrightnessSlider.onValueChanged.AddListener(ignored => OnEffectBrightnessChanged());
    }

    private void SelectEffectPaletteColor(Color color)
    {
        // The base colour is set before the calls below because each of them reads
        // selectedEffectBaseColor.
        selectedEffectBaseColor = color;
        UpdateEffectColorPickerPreview(selectedEffectBaseColor);
        RefreshEffectColorPaletteHighlight();
        UpdateEffectBrightnessLabel();
    }

    private void OnEffectBrightnessChanged()
    {
        // If the slider is gone, the previous brightness is kept, but the preview and label are
        // still refreshed.
        if (effectBrightnessSlider != null) selectedEffectBrightness = SliderValueToBrightness(effectBrightnessSlider.value);
        UpdateEffectColorPickerPreview(selectedEffectBaseColor);
        UpdateEffectBrightnessLabel();
    }

    private void UpdateEffectBrightnessLabel()
    {
        // InvariantCulture keeps a '.' decimal separator in every locale: 1.5 shows as "1.50×".
        if (effectBrightnessValueText != null) effectBrightnessValueText.text = selectedEffectBrightness.ToString("0.00", CultureInfo.InvariantCulture) + "×";
    }

    private Slider CreateEffectColorSlider(Transform parent, string objectName, string label, float y, float initialValue)
    {
        // The optional label sits in the left column (0.08–0.32) just above y. The slider takes
        // 0.34–0.92 across and y-0.015 to y+0.025 in height.
        if (!string.IsNullOrEmpty(label)) CreateLabel(parent, objectName + "Label", label, new Vector2(0.08f, y + 0.035f), new Vector2(0.32f, y + 0.095f), Vector2.zero, Vector2.zero, 12, new Color(0.82f, 0.85f, 0.90f), TextAnchor.MiddleLeft);
        GameObject sliderObject = new GameObject(objectName);
        sliderObject.transform.SetParent(parent, false);
        RectTransform sliderRect = sliderObject.AddComponent<RectTransform>();
        sliderRect.anchorMin = new Vector2(0.34f, y - 0.015f);
        sliderRect.anchorMax = new Vector2(0.92f, y + 0.025f);
        sliderRect.offsetMin = Vector2.zero;
        sliderRect.offsetMax = Vector2.zero;
        Image background = sliderObject.AddComponent<Image>();
        background.color = new Color(0.78f, 0.80f, 0.82f, 1f);

        GameObject fillArea = new GameObject("Fill Area");
        fillArea.transform.SetParent(sliderObject.transform, false);
        RectTransform fillAreaRect = fillArea.AddComponent<RectTransform>();
        fillAreaRect.anchorMin = new Vector2(0f, 0.25f);
        fillAreaRect.anchorMax = new Vector2(1f, 0.75f);
        // The fill area is inset 5 units on each side and covers the middle half of the track's
        // height.
        fillAreaRect.offsetMin = new Vector2(5f, 0f);
        fillAreaRect.offsetMax = new Vector2(-5f, 0f);

        GameObject fill = new GameObject("Fill");
        fill.transform.SetParent(fillArea.transform, false);
        RectTransform fillRect = fill.AddComponent<RectTransform>();
        fillRect.anchorMin = Vector2.zero;
        fillRect.anchorMax = Vector2.one;
        fillRect.offsetMin = Vector2.zero;
        fillRect.offsetMax = Vector2.zero;
        Image fillImage = fill.AddComponent<Image>();
        fillImage.color = new Color(1f, 0.680f, 0.200f, 1f);

        // The Slider is added after the fill exists so fillRect can be assigned at once. No handle
        // is created, so the fill is the only sign of the value.
        Slider slider = sliderObject.AddComponent<Slider>();
        slider.fillRect = fillRect;
        slider.targetGraphic = background;
        slider.direction = Slider.Direction.LeftToRight;
        // The default range is 0..1. Callers such as CreateEffectBrightnessControl may set it
        // again afterwards.
        slider.minValue = 0f;
        slider.maxValue = 1f;
        slider.value = initialValue;
        return slider;
    }

    private void OnEffectColorPickerChanged()
    {
        // When the sliders are missing, hue falls back to 0 and saturation to 1.
        float hue = effectHueSlider != null ? effectHueSlider.value : 0f;
        float saturation = effectSaturationSlider != null ? effectSaturationSlider.value : 1f;
        // The HSV value is kept from the current base colour (its largest channel); the
        // brightness multiplier is applied separately, by the preview and when saved.
        float value = Mathf.Max(selectedEffectBaseColor.r, selectedEffectBaseColor.g, selectedEffectBaseColor.b);
        // Example: for base (0.2, 0.6, 0.4) the value is 0.6, so a new hue keeps that level.
        Color color = Color.HSVToRGB(hue, saturation, value);
        UpdateEffectColorPickerPreview(color);
    }

    private void UpdateEffectColorPickerPreview(Color color)
    {
        // Every picker route writes the base colour here, so the swatch, label and input always
        // describe the same colour.
        selectedEffectBaseColor = color;
        // The multiplier is applied for display only. Each channel is clamped to 0..1 for the
        // swatch and alpha is forced to 1.
        Color glowPreview = MultiplyColorBrightness(selectedEffectBaseColor, selectedEffectBrightness);
        if (effectColorSwatch != null) effectColorSwatch.color = new Color(Mathf.Clamp01(glowPreview.r), Mathf.Clamp01(glowPreview.g), Mathf.Clamp01(glowPreview.b), 1f);
        // The hex text shows the base colour without the brightness multiplier.
        string hex = ColorToHex(selectedEffectBaseColor);
        if (effectColorHexLabel != null) effectColorHexLabel.text = "#" + hex;
        // SetTextWithoutNotify stops the input's change handler from firing and feeding the colour
        // back into the picker.
        if (effectColorHexInput != null) effectColorHexInput.SetTextWithoutNotify(hex);
    }

    private void ApplyEffectColorPicker()
    {
        applyEffectColor = true;
        // Assigning .text here does raise the input field's value-changed event, unlike the
        // preview path.
        if (effectColorHexInput != null) effectColorHexInput.text = ColorToHex(selectedEffectBaseColor);
        // The tint toggle is found by object name under the canvas. If it is missing, only its
        // "ON" label update is skipped.
        Transform toggle = editorCanvas != null ? editorCanvas.transform.Find("EffectTintToggle") : null;
        Text toggleText = toggle != null ? toggle.GetComponentInChildren<Text>(true) : null;
        if (toggleText != null) toggleText.text = "ON";
        // The picker is closed before the preview is reapplied. Closing destroys the picker UI but
        // leaves selectedEffectBaseColor and selectedEffectBrightness in place.
        CloseEffectColorPicker();
        // The tint reaches the preview model only when one is loaded. The status text says SAVE is
        // still needed to keep it.
        if (previewModel != null) ApplySettingsToPreview();
        UpdateStatus("FX tint ready. Press SAVE to keep it.");
    }

    private void CloseEffectColorPicker()
    {
        // Destroy only takes effect at the end of the frame. The references below are nulled now,
        // so the handlers' null checks skip the old UI right away.
        if (effectColorPickerBackdrop != null) UnityEngine.Object.Destroy(effectColorPickerBackdrop);
        effectColorPickerBackdrop = null;
        effectHueSlider = null;
        effectSaturationSlider = null;
        effectBrightnessSlider = null;
        effectBrightnessValueText = null;
        effectColorSwatch = null;
        effectColorHexLabel = null;
        // The palette lists point at buttons that are being destroyed, so they are emptied
        // together with the other references.
        effectPaletteColors.Clear();
        effectPaletteButtons.Clear();
        selectedEffectPaletteIndex = -1;
    }

    private WeaponEditorModelPart CloneModelPart(WeaponEditorModelPart source)
    {
        // Copies field by field; a null sourceName becomes an empty string. The Vector3 fields are
        // structs, so they are copied by value.
        if (source == null) return null;
        return new WeaponEditorModelPart
        {
            sourceName = source.sourceName ?? string.Empty,
            localPosition = source.localPosition,
            localEulerAngles = source.localEulerAngles,
            localScale = source.localScale
        };
    }

    private List<WeaponEditorModelPart> CloneModelParts(List<WeaponEditorModelPart> source)
    {
        List<WeaponEditorModelPart> clone = new List<WeaponEditorModelPart>();
        if (source == null) return clone;
        // Null entries are dropped, so the clone can be shorter than the source. A null source
        // gives an empty list, never null.
        foreach (WeaponEditorModelPart part in source) if (part != null) clone.Add(CloneModelPart(part));
        return clone;
    }

    private bool IsReusableMeshObject(GameObject candidate)
    {
        // Editor objects and parts the editor spawned (names starting "__WeaponEditorPart__") are
        // rejected, so a part is never rebuilt from another added part.
        if (candidate == null || IsEditorObject(candidate)) return false;
        if (candidate.name.StartsWith("__WeaponEditorPart__", StringComparison.Ordinal)) return false;
        MeshFilter filter = candidate.GetComponent<MeshFilter>();
        // A static mesh needs both a MeshFilter with a mesh and a Renderer. A skinned mesh only
        // needs a shared mesh on its SkinnedMeshRenderer.
        if (filter != null && filter.sharedMesh != null && candidate.GetComponent<Renderer>() != null) return true;
        SkinnedMeshRenderer skinned = candidate.GetComponent<SkinnedMeshRenderer>();
        return skinned != null && skinned.sharedMesh != null;
    }

    private GameObject FindModelPartPrefab(string sourceName)
    {
        if (string.IsNullOrEmpty(sourceName)) return null;
        GameObject cached;
        // The cache entry is checked again because a destroyed Unity object compares equal to
        // null, and the object may no longer qualify.
        if (modelPartPrefabCache.TryGetValue(sourceName, out cached) && cached != null && IsReusableMeshObject(cached)) return cached;
        // Names that failed once are not searched again, which also keeps the warning below to one
        // per name.
        if (missingModelPartPrefabNames.Contains(sourceName)) return null;
        // The catalog is scanned only on the first lookup that needs it.
        if (!modelPartCatalogScanned) ScanModelPartCatalog();

        string objectName;
        string meshName;
        string meshKind;
        string hierarchyPath;
        // A strict key has the form "object|#|mesh|#|kind", optionally followed by "|#|path".
        // Otherwise sourceName is matched as a bare object name.
        bool hasStrictKey = TryParseModelPartAssetKey(sourceName, out objectName, out meshName, out meshKind, out hierarchyPath);
        GameObject nameOnlyFallback = null;
        foreach (GameObject candidate in modelPartCandidates)
        {
            if (candidate == null || !IsReusableMeshObject(candidate)) continue;
            if (hasStrictKey)
            {
                if (!string.Equals(candidate.name, objectName, StringComparison.OrdinalIgnoreCase)) continue;
                if (!string.Equals(GetModelPartMeshName(candidate), meshName, StringComparison.OrdinalIgnoreCase)) continue;
                if (!string.Equals(GetModelPartMeshKind(candidate), meshKind, StringComparison.OrdinalIgnoreCase)) continue;
                // A three-part key has no path, so the first candidate matching name, mesh and
                // kind is accepted.
                if (string.IsNullOrEmpty(hierarchyPath) || string.Equals(GetModelPartHierarchyPath(candidate), hierarchyPath, StringComparison.OrdinalIgnoreCase))
                {
                    modelPartPrefabCache[sourceName] = candidate;
                    return candidate;
                }
                // Keeps the first candidate that matches on name, mesh and kind but not on path.
                // The loop goes on in case an exact path match comes later.
                if (nameOnlyFallback == null) nameOnlyFallback = candidate;
            }
            else if (string.Equals(candidate.name, sourceName, StringComparison.OrdinalIgnoreCase))
            {
                modelPartPrefabCache[sourceName] = candidate;
                return candidate;
            }
        }

        // The fallback is used only after the whole list has been checked without an exact match,
        // and the result is cached like an exact match.
        if (hasStrictKey && nameOnlyFallback != null)
        {
            modelPartPrefabCache[sourceName] = nameOnlyFallback;
            Logger.LogDebug("[ModelParts] Resolved saved weapon part without hierarchy path: " + sourceName);
            return nameOnlyFallback;
        }

        // Recording the failure makes later calls with this name return null before any scan.
        missingModelPartPrefabNames.Add(sourceName);
        Logger.LogWarning("[ModelParts] Saved TABS weapon part could not be resolved from the current weapon catalog: " + sourceName);
        return null;
    }

    private string GetModelPartMeshName(GameObject candidate)
    {
        if (candidate == null) return string.Empty;
        MeshFilter filter = candidate.GetComponent<MeshFilter>();
        // The MeshFilter's mesh name is preferred, while GetModelPartMeshKind checks
        // SkinnedMeshRenderer first. An object with both gets the filter's mesh name with kind
        // "SKINNED".
        if (filter != null && filter.sharedMesh != null) return filter.sharedMesh.name ?? string.Empty;
        SkinnedMeshRenderer skinned = candidate.GetComponent<SkinnedMeshRenderer>();
        if (skinned != null && skinned.sharedMesh != null) return skinned.sharedMesh.name ?? string.Empty;
        return string.Empty;
    }

    private string GetModelPartMeshKind(GameObject candidate)
    {
        if (candidate == null) return string.Empty;
        if (candidate.GetComponent<SkinnedMeshRenderer>() != null) return "SKINNED";
        if (candidate.GetComponent<MeshFilter>() != null) return "STATIC";
        return string.Empty;
    }

    /// <summary>
    /// Names are collected from the leaf upward and then reversed, giving a root-first path such as
    /// "Root/Arm/Sword".
    /// </summary>
    private string GetModelPartHierarchyPath(GameObject candidate)
    {
        if (candidate == null) return string.Empty;
        List<string> path = new List<string>();
        Transform current = candidate.transform;
        while (current != null)
        {
            path.Add(current.name ?? string.Empty);
            current = current.parent;
        }
        path.Reverse();
        return string.Join("/", path.ToArray());
    }

    private string GetModelPartAssetKey(GameObject candidate)
    {
        if (candidate == null) return string.Empty;
        string meshName = GetModelPartMeshName(candidate);
        string kind = GetModelPartMeshKind(candidate);
        // Without a mesh name or kind, the key is just the object name, which
        // TryParseModelPartAssetKey then treats as a non-strict key.
        if (string.IsNullOrEmpty(meshName) || string.IsNullOrEmpty(kind)) return candidate.name;
        // Example key: "Blade|#|BladeMesh|#|STATIC|#|Weapon/Blade". If any name contains "|#|",
        // the split yields a different part count and the key no longer parses as strict.
        return candidate.name + "|#|" + meshName + "|#|" + kind + "|#|" + GetModelPartHierarchyPath(candidate);
    }

    private bool TryParseModelPartAssetKey(string key, out string objectName, out string meshName, out string meshKind, out string hierarchyPath)
    {
        // Outputs are set before any early return, so a false result still leaves objectName
        // holding the whole key.
        objectName = key ?? string.Empty;
        meshName = string.Empty;
        meshKind = string.Empty;
        hierarchyPath = string.Empty;
        if (string.IsNullOrEmpty(key)) return false;
        string[] parts = key.Split(new string[] { "|#|" }, StringSplitOptions.None);
        // Only three or four parts are accepted; any other count is a non-strict key.
        if (parts.Length != 3 && parts.Length != 4) return false;
        objectName = parts[0];
        meshName = parts[1];
        meshKind = parts[2];
        if (parts.Length == 4) hierarchyPath = parts[3];
        // Object, mesh and kind must all be non-empty, while the hierarchy path may be empty.
        return !string.IsNullOrEmpty(objectName) && !string.IsNullOrEmpty(meshName) && !string.IsNullOrEmpty(meshKind);
    }

    private string GetModelPartDisplayName(GameObject candidate)
    {
        if (candidate == null) return "<missing mesh>";
        string ownerName = string.Empty;
        Transform current = candidate.transform;
        // The walk starts at the candidate itself and stops at the nearest object carrying one of
        // four component types looked up by name. That object's entity Name, or else its own name,
        // becomes the owner.
        while (current != null)
        {
            Component itemComponent = GetComponentByTypeName(current.gameObject, "CharacterItem");
            if (itemComponent == null) itemComponent = GetComponentByTypeName(current.gameObject, "PropItem");
            if (itemComponent == null) itemComponent = GetComponentByTypeName(current.gameObject, "WeaponItem");
            if (itemComponent == null) itemComponent = GetComponentByTypeName(current.gameObject, "SpecialAbility");
            if (itemComponent != null)
            {
                object entity = GetMemberValue(itemComponent, "Entity");
                object entityName = GetMemberValue(entity, "Name");
                if (entityName != null && !string.IsNullOrEmpty(entityName.ToString())) ownerName = entityName.ToString();
                else ownerName = current.name;
                break;
            }
            current = current.parent;
        }

        string meshName = GetModelPartMeshName(candidate);
        // When no item component is found, the direct parent's name is used as the owner.
        if (string.IsNullOrEmpty(ownerName) && candidate.transform.parent != null) ownerName = candidate.transform.parent.name;
        string meshKind = GetModelPartMeshKind(candidate) == "SKINNED" ? "SKINNED / CLOTHING" : "STATIC MESH";
        // Avoids labels like "Sword / Sword". Example: owner "Knight", candidate "Helmet", static
        // mesh "HelmetMesh" gives "Knight / Helmet  [STATIC MESH: HelmetMesh]".
        string objectName = !string.IsNullOrEmpty(ownerName) && !string.Equals(ownerName, candidate.name, StringComparison.OrdinalIgnoreCase)
            ? ownerName + " / " + candidate.name
            : candidate.name;
        return objectName + "  [" + meshKind + ": " + (string.IsNullOrEmpty(meshName) ? "mesh" : meshName) + "]";
    }

    private string GetModelPartSearchText(GameObject candidate, string label)
    {
        // Unlike the display name, this walk starts at the parent and does not stop at the first
        // item. It appends every ancestor name and every entity name found, so searching for an
        // outer owner also matches.
        StringBuilder sb = new StringBuilder(label ?? string.Empty);
        if (candidate != null)
        {
            sb.Append(' ').Append(candidate.name).Append(' ').Append(GetModelPartMeshName(candidate));
            Transform current = candidate.transform != null ? candidate.transform.parent : null;
            while (current != null)
            {
                sb.Append(' ').Append(current.name);
                Component itemComponent = GetComponentByTypeName(current.gameObject, "CharacterItem");
                if (itemComponent == null) itemComponent = GetComponentByTypeName(current.gameObject, "PropItem");
                if (itemComponent == null) itemComponent = GetComponentByTypeName(current.gameObject, "WeaponItem");
                if (itemComponent == null) itemComponent = GetComponentByTypeName(current.gameObject, "SpecialAbility");
                if (itemComponent != null)
                {
                    object entity = GetMemberValue(itemComponent, "Entity");
                    object entityName = GetMemberValue(entity, "Name");
                    if (entityName != null) sb.Append(' ').Append(entityName.ToString());
                }
                current = current.parent;
            }
        }
        return sb.ToString();
    }

    private GameObject CreateStandaloneModelPart(GameObject source, Transform parent, string partObjectName, Vector3 localPosition, Vector3 localEulerAngles, Vector3 localScale)
    {
        // Returns null for missing inputs, for a source with no mesh, or for one with no Renderer.
        // A non-null result is always a complete part.
        if (source == null || parent == null) return null;
        MeshFilter sourceFilter = source.GetComponent<MeshFilter>();
        SkinnedMeshRenderer sourceSkinned = source.GetComponent<SkinnedMeshRenderer>();
        Renderer sourceRenderer = source.GetComponent<Renderer>();
        if ((sourceFilter == null || sourceFilter.sharedMesh == null) && (sourceSkinned == null || sourceSkinned.sharedMesh == null)) return null;
        if (sourceRenderer == null) return null;

        GameObject part = new GameObject(partObjectName);
        part.transform.SetParent(parent, false);
        part.transform.localPosition = localPosition;
        part.transform.localRotation = Quaternion.Euler(localEulerAngles);
        part.transform.localScale = localScale;

        Mesh sharedMesh = null;
        // Skinned meshes take priority over a MeshFilter when an object has both.
        if (sourceSkinned != null && sourceSkinned.sharedMesh != null)
        {
            // BakeMesh writes the skinned mesh's current pose into a new Mesh, so the copy can use
            // a plain MeshRenderer without bones.
            Mesh bakedMesh = new Mesh();
            bakedMesh.name = (sourceSkinned.sharedMesh.name ?? source.name) + "_WeaponEditorBaked";
            try
            {
                sourceSkinned.BakeMesh(bakedMesh);
                sharedMesh = bakedMesh;
            }
            catch (Exception ex)
            {
                // On a failed bake the unused Mesh is destroyed, and the null sharedMesh leads to
                // the part being removed below.
                UnityEngine.Object.Destroy(bakedMesh);
                Logger.LogWarning("Could not bake skinned part '" + source.name + "': " + ex.Message);
            }
        }
        else if (sourceFilter != null)
        {
            // Static meshes are shared with the source rather than copied, so changing this Mesh
            // also changes the source.
            sharedMesh = sourceFilter.sharedMesh;
        }

        if (sharedMesh == null)
        {
            // The part is already parented, so it is destroyed here to avoid leaving an empty
            // child behind.
            UnityEngine.Object.Destroy(part);
            return null;
        }

        MeshFilter newFilter = part.AddComponent<MeshFilter>();
        newFilter.sharedMesh = sharedMesh;
        MeshRenderer newRenderer = part.AddComponent<MeshRenderer>();
        // sharedMaterials reuses the source's materials. The copy is always a MeshRenderer, even
        // when the source was skinned.
        newRenderer.sharedMaterials = sourceRenderer.sharedMaterials;
        newRenderer.shadowCastingMode = sourceRenderer.shadowCastingMode;
        newRenderer.receiveShadows = sourceRenderer.receiveShadows;
        newRenderer.enabled = true;
        return part;
    }

    private void CollectModelPartMeshesFromRoot(GameObject root, HashSet<int> instanceIds, int targetCandidateCount)
    {
        // The count cap is checked on entry and again before each add, so scanning stops once
        // modelPartCandidates reaches targetCandidateCount.
        if (root == null || IsEditorObject(root) || modelPartCandidates.Count >= targetCandidateCount) return;
        try
        {
            // Passing true includes inactive children.
            MeshFilter[] filters = root.GetComponentsInChildren<MeshFilter>(true);
            foreach (MeshFilter filter in filters)
            {
                if (modelPartCandidates.Count >= targetCandidateCount) return;
                // MeshFilters without a Renderer are skipped, matching the rule in
                // IsReusableMeshObject.
                if (filter == null || filter.sharedMesh == null || filter.GetComponent<Renderer>() == null) continue;
                AddModelPartCandidate(filter.gameObject, instanceIds);
            }

            // Skinned renderers are scanned only after all static meshes, so if the cap is reached
            // during the static pass, this root's skinned meshes are not added.
            SkinnedMeshRenderer[] skinnedRenderers = root.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            foreach (SkinnedMeshRenderer skinned in skinnedRenderers)
            {
                if (modelPartCandidates.Count >= targetCandidateCount) return;
                if (skinned == null || skinned.sharedMesh == null) continue;
                AddModelPartCandidate(skinned.gameObject, instanceIds);
            }
        }
        catch (Exception ex)
        {
            // A failure abandons only this root. Candidates added before the exception stay in the
            // list.
            Logger.LogDebug("Model-part root scan skipped '" + root.name + "': " + ex.Message);
        }
    }

    private void CollectModelPartRootValue(object value, HashSet<int> instanceIds, int targetCandidateCount)
    {
        // The value can be a GameObject, a Component, or some other object whose members are
        // probed by name.
        if (value == null || modelPartCandidates.Count >= targetCandidateCount) return;
        GameObject rootObject = value as GameObject;
        Component rootComponent = value as Component;
        if (rootObject == null && rootComponent != null) rootObject = rootComponent.gameObject;
        if (rootObject != null)
        {
            CollectModelPartMeshesFromRoot(rootObject, instanceIds, targetCandidateCount);
            return;
        }

        // Array order sets priority: the first member that yields a GameObject or Component wins,
        // and only one level of nesting is probed.
        string[] memberNames = {
            "gameObject", "GameObject", "m_gameObject",
            "prefab", "Prefab", "m_prefab",
            "internalObject", "InternalObject",
            "root", "Root", "m_root", "m_prefabRoot",
            "prefabObject", "PrefabObject", "m_prefabObject",
            "character", "Character", "prop", "Prop", "m_object", "Object"
        };
        foreach (string memberName in memberNames)
        {
            object nested = GetMemberValue(value, memberName);
            rootObject = nested as GameObject;
            rootComponent = nested as Component;
            if (rootObject == null && rootComponent != null) rootObject = rootComponent.gameObject;
            if (rootObject != null)
            {
                CollectModelPartMeshesFromRoot(rootObject, instanceIds, targetCandidateCount);
                return;
            }
        }
    }
}
