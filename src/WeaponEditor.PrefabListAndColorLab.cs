/*
 * Builds two editor tools: a searchable prefab picker that fills its list over several frames, and
 * a Color Lab window with a palette, a logarithmic brightness slider and per-part visibility
 * toggles. A picker rebuild clears the old rows and gathers candidates first from fixed hierarchy
 * roots, then from every loaded inactive object. It drops duplicates by stable transform path,
 * sorts by name and adds one button per frame. A pick writes the prefab name into the effect or
 * explosion field, closes the picker and refreshes the preview. A visibility toggle flips a
 * per-path state in workingPartVisibilities and reapplies all states to the preview model. It then
 * stores a copy on the model's settings marker and schedules a draft save. The visibility code and
 * the invisible-mode code share invisibleOriginalRendererStates, which records each renderer's
 * enabled flag the first time it is touched, so every later restore returns to that first value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;

public partial class WeaponEditor : BaseUnityPlugin
{
    /// <summary>
    /// Returns true when the object or any descendant, inactive ones included, has a component
    /// whose type name contains "Ability" or "Skill" in any letter case. A type named
    /// "PlayerAbilityController" would match. Null entries, which Unity returns for missing
    /// scripts, are skipped.
    /// </summary>
    private bool IsSkillPrefab(GameObject candidate)
    {
        if (candidate == null) return false;
        Component[] components = candidate.GetComponentsInChildren<Component>(true);
        foreach (Component comp in components)
        {
            if (comp == null) continue;
            string typeName = comp.GetType().Name;
            if (typeName.IndexOf("Ability", StringComparison.OrdinalIgnoreCase) >= 0 ||
                typeName.IndexOf("Skill", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Stops any build still running so that only one coroutine fills the content transform and the
    /// candidate list at a time. Without this, two builds would add rows to the same list. A null
    /// query is passed on as an empty one.
    /// </summary>
    private void RebuildPrefabPickerList(string query)
    {
        if (prefabPickerContent == null) return;
        if (prefabPickerBuildRoutine != null)
        {
            StopCoroutine(prefabPickerBuildRoutine);
            prefabPickerBuildRoutine = null;
        }
        prefabPickerBuildRoutine = StartCoroutine(RebuildPrefabPickerListIncremental(query ?? string.Empty));
    }

    private System.Collections.IEnumerator RebuildPrefabPickerListIncremental(string query)
    {
        // Removes the rows of the previous build and empties the candidate list, so indices
        // captured by new buttons match the new list.
        for (int i = prefabPickerContent.childCount - 1; i >= 0; i--)
            Destroy(prefabPickerContent.GetChild(i).gameObject);
        prefabPickerCandidates.Clear();

        // Reads the mode once, so the whole build uses one filter even if the flag changes while
        // the coroutine is suspended.
        bool showExplosionPrefabs = prefabPickerShowsExplosions;
        HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        string normalizedQuery = (query ?? string.Empty).Trim();
        const string imagesPath = @"CSGO_VFX_-_ULTIMATE_BUNDLE_1.5.2\Prefab\_OptimizedVFX\_Images";

        Transform imagesRoot = FindChildRecursive(imagesPath);
        if (imagesRoot != null)
            yield return ScanPrefabPickerRoot(imagesRoot, showExplosionPrefabs, normalizedQuery, rootIntendedForExplosion: showExplosionPrefabs, seen);

        // The fixed roots are scanned only while fewer than 500 candidates exist, and the loop
        // stops once 1000 are reached. The count is checked after each root, not inside it.
        if (prefabPickerCandidates.Count < 500)
        {
            List<string> prefabPaths = BuildPrefabPickerPaths(showExplosionPrefabs);
            foreach (string prefabPath in prefabPaths)
            {
                Transform prefabRoot = FindChildRecursive(prefabPath);
                if (prefabRoot != null)
                   yield return ScanPrefabPickerRoot(prefabRoot, showExplosionPrefabs, normalizedQuery, rootIntendedForExplosion: showExplosionPrefabs, seen);
                if (prefabPickerCandidates.Count >= 1000)
                    break;
            }
        }

        // Third pass over every GameObject Unity has loaded. Only objects not active in the
        // hierarchy are considered, which covers prefab assets and disabled scene objects.
        GameObject[] allObject = Resources.FindObjectsOfTypeAll<GameObject>();
        for (int i = 0; i < allObject.Length; i++)
        {
            GameObject prefab = allObject[i];
            if (prefab == null || prefab.activeInHierarchy)
                continue;
            // Weapons are in neither list, as in ScanPrefabCatalogs.
            if (GetComponentByTypeNameInChildren(prefab, "WeaponItem") != null)
                continue;
            // The component type test splits objects into two disjoint lists: with explosions
            // shown only ability or skill objects pass, otherwise only visual effects without them.
            bool skillPrefab = IsSkillPrefab(prefab);
            if (showExplosionPrefabs && !skillPrefab)
                continue;
            if (!showExplosionPrefabs && (skillPrefab || !HasVisualEffect(prefab)))
                continue;
            if (!MatchesPrefabPickerQuery(prefab, normalizedQuery))
                continue;
            // The stable transform path is the duplicate key. For example, an object already added
            // by a root scan is skipped here because its path is already in seen.
            string prefabKey = BuildStableTransformPath(prefab.transform);
            if (!seen.Add(prefabKey))
                continue;

            prefabPickerCandidates.Add(prefab);
            if (prefabPickerCandidates.Count >= 1000)
                break;

            // After an object is accepted, its own children are scanned as well. The cap is
            // checked again because that scan can add more candidates.
            yield return ScanPrefabPickerRoot(prefab.transform, showExplosionPrefabs, normalizedQuery, rootIntendedForExplosion: showExplosionPrefabs, seen);
            if (prefabPickerCandidates.Count >= 1000)
                break;
        }

        // Sorting by name, ignoring case, fixes the display order before any button captures an
        // index.
        prefabPickerCandidates.Sort((a, b) => string.Compare(a.name, b.name, StringComparison.OrdinalIgnoreCase));
        for (int i = 0; i < prefabPickerCandidates.Count; i++)
        {
            GameObject prefab = prefabPickerCandidates[i];
            if (prefab == null)
                continue;
            string prefabName = prefab.name;
            // The for-loop variable i is shared by every iteration of a C# for loop, so each
            // button's callback needs its own copy. Otherwise every button would select the last
            // index.
            int candidateIndex = i;
            string pickerStatePath = BuildStableTransformPath(prefab.transform);
            AddFieldButton((RectTransform)prefabPickerContent, prefabName, new UnityAction(() =>
            {
                SelectPrefabFromPicker(candidateIndex);
            }), new Color(0.21f, 0.25f, 0.31f, 1f), Color.white, FitButtonTextSize(prefabName, 28));
            // Reselects the prefab chosen before, when the helper reports a match. Selecting
            // closes the picker, which clears the candidate list and stops this routine, so
            // building ends once the restored row is reached.
            if (ShouldRestorePickerPrefab(pickerStatePath, prefab.transform))
                SelectPrefabFromPicker(candidateIndex);
            // Adds at most one button per frame, so a list of up to 1000 entries does not stall a
            // single frame.
            yield return null;
        }

        // Clears the UI focus so no freshly built row stays selected, then drops the handle to
        // mark that no build is running.
        EventSystem.current.SetSelectedGameObject(null);
        prefabPickerBuildRoutine = null;
    }

    private void SelectPrefabFromPicker(int index)
    {
        // Out-of-range indices and destroyed candidates are ignored. This protects callbacks from
        // a build whose list has since been cleared.
        if (index < 0 || index >= prefabPickerCandidates.Count || prefabPickerCandidates[index] == null)
            return;

        string selectedName = prefabPickerCandidates[index].name;
        // The picker mode chooses the target field: explosions go to the explosion input and
        // everything else to the effect input. A field that was never created is left alone.
        if (prefabPickerShowsExplosions)
        {
            if (replacementExplosionInput != null)
                replacementExplosionInput.text = selectedName;
        }
        else
        {
            if (replacementEffectInput != null)
                replacementEffectInput.text = selectedName;
        }
        // The picker is closed before the preview is refreshed, so the rebuild below runs without
        // the picker's coroutine or candidate list.
        ClosePrefabPicker();
        ApplySettingsToPreview();
    }

    private void ClosePrefabPicker()
    {
        // Stops a build still in progress first, because the routine would otherwise keep adding
        // rows under a destroyed parent.
        if (prefabPickerBuildRoutine != null)
        {
            StopCoroutine(prefabPickerBuildRoutine);
            prefabPickerBuildRoutine = null;
        }
        if (prefabPickerBackdrop != null) Destroy(prefabPickerBackdrop);
        prefabPickerBackdrop = null;
        // Clearing these references makes RebuildPrefabPickerList return at once until the picker
        // UI is created again.
        prefabPickerContent = null;
        prefabPickerContentRect = null;
        prefabPickerScroll = null;
        prefabPickerSearchInput = null;
        prefabPickerCandidates.Clear();
    }

    // ---------------------------------------------------------------------
    // Color Lab / material editor
    // ---------------------------------------------------------------------
    private void OpenColorPicker()
    {
        // The Color Lab edits the preview model's materials, so it needs a selected weapon.
        if (previewModel == null)
        {
            UpdateStatus("Status: Select a weapon before opening the Color Picker");
            return;
        }

        // The window is built once. Later opens only reshow it and reload the part list, because
        // the preview model may have changed.
        if (colorPickerPanel != null)
        {
            // Bring the existing panel to the front before showing it again.
            colorPickerPanel.transform.SetAsLastSibling();
            colorPickerPanel.SetActive(true);
            RefreshColorPartChoices();
            return;
        }

        // When no editor canvas exists, panel creation is skipped and the later calls run without
        // a window.
        CreateColorPickerPanel(editorCanvas != null ? editorCanvas.transform : null);
        RefreshColorPartChoices();
        ApplyDarkTheme();
        RefreshColorPartButtonHighlight();
        UpdateStatus("Status: Pick a material, choose a palette color, and adjust brightness from 0.1x to 10x");
    }

    private void CreateColorPickerPanel(Transform parent)
    {
        // All layout below uses anchors as fractions of the parent, with zero offsets, so the
        // window and its controls scale with the screen.
        if (parent == null) return;

        // Background click-blocker covering the whole canvas.
        GameObject backdrop = CreatePanel(parent, "ColorPickerBackdrop",
            Vector2.zero, Vector2.one,
            Vector2.zero, Vector2.zero,
            new Color(0.30f, 0.31f, 0.32f, 0.52f));
        // The backdrop is the parent of the whole window, so showing, hiding or destroying it
        // affects everything built here.
        colorPickerBackdrop = backdrop;
        backdrop.transform.SetAsLastSibling();

        // Window centered using anchor percentages so it adapts to any
        // screen size / aspect ratio. Offsets are zero so the rect's size
        // is driven entirely by anchors.
        colorPickerPanel = CreatePanel(backdrop.transform, "ColorPickerWindow",
            new Vector2(0.13f, 0.11f),
            new Vector2(0.87f, 0.89f),
            Vector2.zero,
            Vector2.zero,
            new Color(0.87f, 0.88f, 0.89f, 0.98f));

        CreateLabel(colorPickerPanel.transform, "ColorPickerTitle", "COLOR LAB  /  MATERIAL EDITOR",
            new Vector2(0.04f, 0.91f),
            new Vector2(0.80f, 0.98f),
            Vector2.zero, Vector2.zero, 18, new Color(0.08f, 0.085f, 0.09f, 1f), TextAnchor.MiddleLeft);

        CreateButton(colorPickerPanel.transform, "ColorPickerClose", "CLOSE",
            new Vector2(0.91f, 0.945f),
            new Vector2(90f, 28f),
            new UnityAction(CloseColorPicker),
            new Color(0.24f, 0.27f, 0.32f, 1f),
            Color.white);

        // === Parts / Materials list (left) ===
        GameObject partsViewport = new GameObject("ColorPickerPartsViewport");
        // Scrolling list for the model's material slots. The Mask clips rows to the viewport, and
        // the ScrollRect moves only vertically and is clamped at both ends.
        partsViewport.transform.SetParent(colorPickerPanel.transform, false);
        RectTransform partsViewportRect = partsViewport.AddComponent<RectTransform>();
        partsViewportRect.anchorMin = new Vector2(0.035f, 0.085f);
        partsViewportRect.anchorMax = new Vector2(0.475f, 0.875f);
        partsViewportRect.offsetMin = Vector2.zero;
        partsViewportRect.offsetMax = Vector2.zero;
        Image partsViewportImage = partsViewport.AddComponent<Image>();
        partsViewportImage.color = new Color(0.985f, 0.985f, 0.985f, 1f);
        UnityEngine.UI.Mask partsMask = partsViewport.AddComponent<UnityEngine.UI.Mask>();
        partsMask.showMaskGraphic = true;

        GameObject partsContent = new GameObject("ColorPickerPartsContent");
        partsContent.transform.SetParent(partsViewport.transform, false);
        colorPickerPartsContent = partsContent.transform;
        colorPickerPartsContentRect = partsContent.AddComponent<RectTransform>();
        // The content is anchored to the top edge with a top pivot, so rows extend downward. Its
        // height starts at zero, so the list only scrolls once rows make the content taller than
        // the viewport.
        colorPickerPartsContentRect.anchorMin = new Vector2(0f, 1f);
        colorPickerPartsContentRect.anchorMax = new Vector2(1f, 1f);
        colorPickerPartsContentRect.pivot = new Vector2(0.5f, 1f);
        colorPickerPartsContentRect.anchoredPosition = Vector2.zero;
        colorPickerPartsContentRect.sizeDelta = Vector2.zero;
        colorPickerPartsScroll = partsViewport.AddComponent<ScrollRect>();
        colorPickerPartsScroll.content = colorPickerPartsContentRect;
        colorPickerPartsScroll.viewport = partsViewportRect;
        colorPickerPartsScroll.horizontal = false;
        colorPickerPartsScroll.vertical = true;
        colorPickerPartsScroll.movementType = ScrollRect.MovementType.Clamped;
        colorPickerPartsScroll.scrollSensitivity = 35f;

        CreateLabel(colorPickerPanel.transform, "PartsLabel", "MODEL PARTS / MATERIAL SLOTS",
            new Vector2(0.04f, 0.875f),
            new Vector2(0.47f, 0.91f),
            Vector2.zero, Vector2.zero, 12, new Color(0.12f, 0.13f, 0.14f, 1f), TextAnchor.MiddleLeft);

        // === Selected part + palette (right side) ===
        colorPickerPartText = CreateLabel(colorPickerPanel.transform, "SelectedPartLabel",
            "Select a material from the list",
            new Vector2(0.53f, 0.82f),
            new Vector2(0.96f, 0.89f),
            Vector2.zero, Vector2.zero, 14, new Color(0.08f, 0.085f, 0.09f, 1f), TextAnchor.MiddleLeft);

        CreateLabel(colorPickerPanel.transform, "ColorPaletteLabel", "COLOR PALETTE",
            new Vector2(0.53f, 0.745f),
            new Vector2(0.96f, 0.79f),
            Vector2.zero, Vector2.zero, 12, new Color(0.10f, 0.11f, 0.12f, 1f), TextAnchor.MiddleLeft);

        // The brightness control must be built before the listener is attached below, because that
        // call creates colorBrightnessSlider.
        CreateColorPalette(colorPickerPanel.transform);

        CreateColorBrightnessControl(colorPickerPanel.transform);

        GameObject swatch = new GameObject("ColorPickerSwatch");
        swatch.transform.SetParent(colorPickerPanel.transform, false);
        RectTransform swatchRect = swatch.AddComponent<RectTransform>();
        swatchRect.anchorMin = new Vector2(0.56f, 0.155f);
        swatchRect.anchorMax = new Vector2(0.70f, 0.255f);
        swatchRect.offsetMin = Vector2.zero;
        swatchRect.offsetMax = Vector2.zero;
        colorPickerSwatch = swatch.AddComponent<Image>();
        // Large preview of the current color, paired with the hex text label beside it.
        colorPickerSwatch.color = Color.white;

        colorPickerHexText = CreateLabel(colorPickerPanel.transform, "ColorPickerHex",
            "#FFFFFF",
            new Vector2(0.73f, 0.17f),
            new Vector2(0.95f, 0.245f),
            Vector2.zero, Vector2.zero, 18, new Color(0.08f, 0.085f, 0.09f, 1f), TextAnchor.MiddleLeft);

        CreateLabel(colorPickerPanel.transform, "ColorPickerHelp",
            "Live preview. Press SAVE to keep edits.",
            new Vector2(0.53f, 0.105f),
            new Vector2(0.96f, 0.145f),
            Vector2.zero, Vector2.zero, 11, new Color(0.18f, 0.19f, 0.20f, 1f), TextAnchor.MiddleLeft);

        // Both toggle buttons are looked up later by these exact object names in
        // RefreshInvisibleModeButtons. Renaming either one breaks the ON/OFF label updates.
        CreateButton(colorPickerPanel.transform, "ToggleSelectedRendererInvisible",
            "MODEL INVISIBLE: OFF",
            new Vector2(0.68f, 0.055f),
            new Vector2(142f, 27f),
            new UnityAction(ToggleModelInvisibleMode),
            new Color(0.20f, 0.24f, 0.29f, 1f),
            Color.white);

        CreateButton(colorPickerPanel.transform, "ToggleSelectedParticleInvisible",
            "PARTICLE INVISIBLE: OFF",
            new Vector2(0.88f, 0.055f),
            new Vector2(154f, 27f),
            new UnityAction(ToggleParticleInvisibleMode),
            new Color(0.20f, 0.24f, 0.29f, 1f),
            Color.white);

        // The slider value passed to the listener is discarded; only the event is used to trigger
        // the brightness update.
        colorBrightnessSlider.onValueChanged.AddListener((float ignored) => OnColorBrightnessChanged());

        // Raising the backdrop again keeps the finished window above any sibling added while it
        // was being built.
        backdrop.transform.SetAsLastSibling();
    }


    Sprite GetColorPaletteHexSprite()
    {
        // The sprite is built once and cached along with its texture, so later calls reuse the
        // same objects.
        if (colorPaletteHexSprite != null)
            return colorPaletteHexSprite;

        const int width = 64;
        const int height = 56;
        colorPaletteHexTexture = new Texture2D(width, height, TextureFormat.RGBA32, false);
        colorPaletteHexTexture.name = "WeaponEditor_HexPalette_Texture";
        colorPaletteHexTexture.wrapMode = TextureWrapMode.Clamp;
        colorPaletteHexTexture.filterMode = FilterMode.Bilinear;

        Color32[] pixels = new Color32[width * height];
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                // Converts the pixel center to coordinates from -0.5 to 0.5 around the texture
                // center.
                float px = (x + 0.5f) / width - 0.5f;
                float py = (y + 0.5f) / height - 0.5f;
                // A pixel is opaque when it lies inside a hexagon with flat top and bottom edges
                // and side corners at (±0.5, 0). For example, the center pixel passes. Corner
                // pixel (0,0) gives 0.492 + 0.491/1.732 ≈ 0.776, which is over 0.5, so it is
                // transparent. The texture's 56/64 aspect ratio is close to √3/2, so the shape is
                // nearly regular.
                bool inside = Mathf.Abs(py) <= 0.433f &&
                              Mathf.Abs(px) <= 0.5f &&
                              Mathf.Abs(px) + Mathf.Abs(py) / 1.7320508f <= 0.5f;
                pixels[y * width + x] = inside ? new Color32(255, 255, 255, 255) : new Color32(255, 255, 255, 0);
            }
        }
        colorPaletteHexTexture.SetPixels32(pixels);
        // Uploads the pixels without mipmaps and keeps the CPU copy readable.
        colorPaletteHexTexture.Apply(false, false);
        // The pivot is centered at 100 pixels per unit. A Tight mesh follows the opaque hexagon
        // instead of the full rectangle.
        colorPaletteHexSprite = Sprite.Create(colorPaletteHexTexture,
            new Rect(0f, 0f, width, height),
            new Vector2(0.5f, 0.5f),
            100f,
            0,
            SpriteMeshType.Tight);
        colorPaletteHexSprite.name = "WeaponEditor_HexPalette_Sprite";
        return colorPaletteHexSprite;
    }

    private void CreateColorPalette(Transform parent)
    {
        // Both lists are cleared first, so a palette index always equals a button's position in
        // colorPaletteButtons and its color's position in colorPaletteColors.
        colorPaletteColors.Clear();
        colorPaletteButtons.Clear();

        GameObject grid = new GameObject("ColorPaletteGrid");
        grid.transform.SetParent(parent, false);
        RectTransform gridRect = grid.AddComponent<RectTransform>();
        gridRect.anchorMin = new Vector2(0.53f, 0.370f);
        gridRect.anchorMax = new Vector2(0.97f, 0.735f);
        gridRect.offsetMin = Vector2.zero;
        gridRect.offsetMax = Vector2.zero;
        colorPaletteContainer = grid.transform;
        colorPaletteContainerRect = gridRect;

        // Builds 9 rows of 16 buttons, 144 in all. Because the index is taken from the list count,
        // index = row × 16 + column; for example, row 2, column 3 is index 35.
        for (int row = 0; row < 9; row++)
        {
            for (int column = 0; column < 16; column++)
            {
                Color color = GetStandardPaletteColor(row, column);
                int colorIndex = colorPaletteColors.Count;
                colorPaletteColors.Add(color);

                GameObject button = new GameObject("MaterialChoice_Palette_" + colorIndex.ToString(CultureInfo.InvariantCulture));
                button.transform.SetParent(colorPaletteContainer, false);
                RectTransform buttonRect = button.AddComponent<RectTransform>();
                buttonRect.anchorMin = new Vector2(0.5f, 0.5f);
                buttonRect.anchorMax = new Vector2(0.5f, 0.5f);
                buttonRect.sizeDelta = new Vector2(22f, 20f);
                // Places the grid symmetrically around its center. Column 0 sits at x = -161.25
                // and column 15 at +161.25, while row 0 sits at y = 82 and row 8 at -82. The
                // 21.5-pixel step is narrower than the 22-pixel button, so neighbors overlap by
                // half a pixel.
                float x = (column - 7.5f) * 21.5f;
                float y = (4f - row) * 20.5f;
                buttonRect.anchoredPosition = new Vector2(x, y);

                Image buttonImage = button.AddComponent<Image>();
                // The dark button image acts as a frame. The color swatch inside is inset by 1.3
                // pixels on each side so the frame shows around it.
                buttonImage.color = new Color(0.035f, 0.040f, 0.045f, 1f);
                Button buttonComponent = button.AddComponent<Button>();
                buttonComponent.targetGraphic = buttonImage;
                buttonComponent.transition = Selectable.Transition.None;
                int capturedIndex = colorIndex;
                buttonComponent.onClick.AddListener(() => SelectPaletteColor(capturedIndex));
                colorPaletteButtons.Add(buttonComponent);

                GameObject swatch = new GameObject("PaletteSwatch");
                swatch.transform.SetParent(button.transform, false);
                RectTransform swatchRect = swatch.AddComponent<RectTransform>();
                swatchRect.anchorMin = Vector2.zero;
                swatchRect.anchorMax = Vector2.one;
                swatchRect.offsetMin = new Vector2(1.3f, 1.3f);
                swatchRect.offsetMax = new Vector2(-1.3f, -1.3f);
                Image swatchImage = swatch.AddComponent<Image>();
                swatchImage.color = color;
                // The swatch ignores raycasts, so clicks reach the button's own image and trigger
                // its onClick.
                swatchImage.raycastTarget = false;
            }
        }

        // Marks the currently selected palette entry on the freshly built buttons.
        RefreshColorPaletteHighlight();
    }

    private void CreateColorBrightnessControl(Transform parent)
    {
        CreateLabel(parent, "ColorBrightnessLabel", "BRIGHTNESS / GLOW ×",
            new Vector2(0.54f, 0.325f),
            new Vector2(0.82f, 0.365f),
            Vector2.zero, Vector2.zero, 12, new Color(0.10f, 0.11f, 0.12f, 1f), TextAnchor.MiddleLeft);

        colorBrightnessValueText = CreateLabel(parent, "ColorBrightnessValue", "1.00×",
            new Vector2(0.83f, 0.325f),
            new Vector2(0.96f, 0.365f),
            Vector2.zero, Vector2.zero, 12, new Color(0.08f, 0.085f, 0.09f, 1f), TextAnchor.MiddleRight);

        CreateLabel(parent, "ColorBrightnessMinLabel", "0.1× dark",
            new Vector2(0.55f, 0.255f),
            new Vector2(0.63f, 0.280f),
            Vector2.zero, Vector2.zero, 9, new Color(0.18f, 0.19f, 0.20f, 1f), TextAnchor.MiddleLeft);
        CreateLabel(parent, "ColorBrightnessMaxLabel", "10× glow",
            new Vector2(0.75f, 0.255f),
            new Vector2(0.82f, 0.280f),
            Vector2.zero, Vector2.zero, 9, new Color(0.18f, 0.19f, 0.20f, 1f), TextAnchor.MiddleRight);

        GameObject sliderObj = new GameObject("ColorBrightnessSlider");
        sliderObj.transform.SetParent(parent, false);
        RectTransform sliderRect = sliderObj.AddComponent<RectTransform>();
        sliderRect.anchorMin = new Vector2(0.55f, 0.285f);
        sliderRect.anchorMax = new Vector2(0.82f, 0.315f);
        sliderRect.offsetMin = Vector2.zero;
        sliderRect.offsetMax = Vector2.zero;
        Image sliderBg = sliderObj.AddComponent<Image>();
        sliderBg.color = new Color(0.72f, 0.74f, 0.76f, 1f);

        GameObject fillArea = new GameObject("Fill Area");
        fillArea.transform.SetParent(sliderObj.transform, false);
        RectTransform fillAreaRect = fillArea.AddComponent<RectTransform>();
        fillAreaRect.anchorMin = new Vector2(0f, 0.15f);
        fillAreaRect.anchorMax = new Vector2(1f, 0.85f);
        fillAreaRect.offsetMin = new Vector2(4f, 0f);
        fillAreaRect.offsetMax = new Vector2(-4f, 0f);

        GameObject fill = new GameObject("Fill");
        fill.transform.SetParent(fillArea.transform, false);
        RectTransform fillRect = fill.AddComponent<RectTransform>();
        fillRect.anchorMin = Vector2.zero;
        fillRect.anchorMax = Vector2.one;
        fillRect.offsetMin = Vector2.zero;
        fillRect.offsetMax = Vector2.zero;
        Image fillImage = fill.AddComponent<Image>();
        fillImage.color = new Color(1f, 0.63f, 0.12f, 1f);

        // The slider works in a linear range from 0 to 1. Its default of 0.5 maps to a brightness
        // of 1.0 through SliderValueToBrightness.
        colorBrightnessSlider = sliderObj.AddComponent<Slider>();
        colorBrightnessSlider.fillRect = fillRect;
        colorBrightnessSlider.targetGraphic = sliderBg;
        colorBrightnessSlider.minValue = 0f;
        colorBrightnessSlider.maxValue = 1f;
        colorBrightnessSlider.wholeNumbers = false;
        colorBrightnessSlider.value = 0.5f;
        colorBrightnessSlider.direction = Slider.Direction.LeftToRight;
    }

    // Logarithmic editor brightness. Slider center maps to 1.0.  The left edge
    // maps to 0.1 and the right edge maps to 10.0.
    private float BrightnessToSliderValue(float multiplier)
    {
        float clamped = NormalizeColorBrightness(multiplier);
        // Maps log10 of the multiplier from [-1, 1] onto [0, 1]. For example, 2.0 gives log10 ≈
        // 0.301, so the slider value is (0.301 + 1) × 0.5 ≈ 0.65. A multiplier of 0.1 gives 0 and
        // 10 gives 1.
        return Mathf.Clamp01((Mathf.Log10(clamped) + 1f) * 0.5f);
    }

    private float SliderValueToBrightness(float sliderValue)
    {
        float v = Mathf.Clamp01(sliderValue);
        // Inverse of the mapping above. For example, 0.75 gives 10^(0.5) ≈ 3.16. The final clamp
        // keeps results within 0.1 to 10 even after float rounding.
        return Mathf.Clamp(Mathf.Pow(10f, v * 2f - 1f), 0.1f, 10f);
    }

    private Color MultiplyColorBrightness(Color color, float multiplier)
    {
        // Scales only the RGB channels and leaves alpha unchanged. Unity's Color does not clamp,
        // so (0.5, 0.2, 0.1) × 3 gives (1.5, 0.6, 0.3), and channels above 1 remain for glow.
        float normalized = NormalizeColorBrightness(multiplier);
        return new Color(color.r * normalized,
                         color.g * normalized,
                         color.b * normalized,
                         color.a);
    }

    private void ToggleModelInvisibleMode()
    {
        // false selects the model-renderer flag in ToggleSelectedPartVisibility; the particle
        // toggle below passes true.
        ToggleSelectedPartVisibility(false);
    }

    private void ToggleParticleInvisibleMode()
    {
        ToggleSelectedPartVisibility(true);
    }

    private bool TryGetCurrentVisibilityPath(out string path)
    {
        // A renderer picked in the Color Lab takes precedence, but only if it is still under the
        // preview model. Its missing path is reported as an empty string.
        path = null;
        if (previewModel == null) return false;
        if (selectedColorPartIndex >= 0 && selectedColorPartIndex < colorPartChoices.Count)
        {
            ColorPartChoice choice = colorPartChoices[selectedColorPartIndex];
            if (choice != null && choice.renderer != null && choice.renderer.transform != null && choice.renderer.transform.IsChildOf(previewModel.transform))
            {
                path = choice.rendererPath ?? string.Empty;
                return true;
            }
        }
        // Otherwise a part chosen in the transform hierarchy is used. The preview root itself is
        // excluded, so this branch never yields the root's own path.
        if (selectedModelPartTransform != null && selectedModelPartTransform != previewModel.transform && selectedModelPartTransform.IsChildOf(previewModel.transform))
        {
            path = GetRelativeRendererPath(previewModel, selectedModelPartTransform);
            return path != null;
        }
        return false;
    }

    private void ToggleSelectedPartVisibility(bool particleRenderers)
    {
        string path;
        if (previewModel == null || !TryGetCurrentVisibilityPath(out path))
        {
            UpdateStatus("Select a renderer in Color Lab or an added model part in the transform hierarchy first.");
            return;
        }

        // States are matched by exact, case-sensitive path. The first toggle on a path creates its
        // entry with both flags off, then flips one flag.
        WeaponEditorPartVisibility state = FindPartVisibility(workingPartVisibilities, path);
        if (state == null)
        {
            state = new WeaponEditorPartVisibility();
            state.rendererPath = path;
            workingPartVisibilities.Add(state);
        }

        if (particleRenderers)
            state.particleInvisible = !state.particleInvisible;
        else
            state.modelInvisible = !state.modelInvisible;

        // Keep the selected renderer independently controllable.  The saved invisible
        // mode is reset to NONE so it does not override the per-part visibility.
        currentInvisibleMode = 0;
        // Resetting every renderer with mode 0 first returns it to its recorded original state.
        // The per-part states then hide only their own targets, so a hidden part stays hidden even
        // after an earlier global mode.
        ApplyInvisibleModeToObject(previewModel, 0);
        ApplyPartVisibilitySettings(previewModel, workingPartVisibilities);

        // Copies the working list into the settings, so later toggles do not change objects
        // already handed to the marker. The marker is added to the preview model if it is missing.
        WeaponSettings settings = ReadSettingsFromInputs();
        settings.invisibleMode = 0;
        settings.partVisibilities = ClonePartVisibilities(workingPartVisibilities);
        WeaponEditorSettingsMarker marker = previewModel.GetComponent<WeaponEditorSettingsMarker>();
        if (marker == null) marker = previewModel.AddComponent<WeaponEditorSettingsMarker>();
        marker.Apply(settings);

        // The change is kept as a draft and the buttons and status text are refreshed. The status
        // message reports the flag's new value.
        ScheduleCurrentWeaponDraftSave();
        RefreshInvisibleModeButtons();
        UpdateStatus((particleRenderers ? "Particle renderer visibility " : "Model renderer visibility ") + ((particleRenderers ? state.particleInvisible : state.modelInvisible) ? "disabled" : "restored") + " for selected part. Press SAVE to store it on the weapon.");
    }

    private WeaponEditorPartVisibility FindPartVisibility(List<WeaponEditorPartVisibility> items, string path)
    {
        // A null path and an empty path count as equal. With nothing selected,
        // RefreshInvisibleModeButtons passes null, which matches an entry stored under the empty
        // path.
        if (items == null) return null;
        for (int i = 0; i < items.Count; i++)
        {
            WeaponEditorPartVisibility state = items[i];
            if (state != null && string.Equals(state.rendererPath ?? string.Empty, path ?? string.Empty, StringComparison.Ordinal))
                return state;
        }
        return null;
    }

    /// <summary>
    /// Makes new entries with the same values, drops null entries and turns null paths into empty
    /// strings. A null source yields an empty list.
    /// </summary>
    private List<WeaponEditorPartVisibility> ClonePartVisibilities(List<WeaponEditorPartVisibility> source)
    {
        List<WeaponEditorPartVisibility> result = new List<WeaponEditorPartVisibility>();
        if (source == null) return result;
        foreach (WeaponEditorPartVisibility state in source)
        {
            if (state == null) continue;
            WeaponEditorPartVisibility copy = new WeaponEditorPartVisibility();
            copy.rendererPath = state.rendererPath ?? string.Empty;
            copy.modelInvisible = state.modelInvisible;
            copy.particleInvisible = state.particleInvisible;
            result.Add(copy);
        }
        return result;
    }

    private void ApplyOnePartVisibility(GameObject root, WeaponEditorPartVisibility state)
    {
        if (root == null || state == null) return;
        // Only renderers on the target itself are changed, not those on its children.
        Transform target = FindTransformByPath(root, state.rendererPath);
        if (target == null) return;

        Renderer[] renderers = target.GetComponents<Renderer>();
        foreach (Renderer r in renderers)
        {
            if (r == null) continue;
            bool isParticle = r is ParticleSystemRenderer;
            // A renderer's enabled flag is recorded the first time either visibility routine sees
            // it. Turning hiding off restores that recorded value instead of forcing the renderer
            // on.
            if (!invisibleOriginalRendererStates.ContainsKey(r))
                invisibleOriginalRendererStates[r] = r.enabled;
            bool original = invisibleOriginalRendererStates[r];
            bool hide = isParticle ? state.particleInvisible : state.modelInvisible;
            r.enabled = hide ? false : original;
        }
    }

    private void ApplyPartVisibilitySettings(GameObject root, List<WeaponEditorPartVisibility> states)
    {
        // Sorts a copy, shallowest path first, by counting '/' segments. An empty path counts as
        // 0, "a" as 1 and "a/b" as 2. Entries with the same depth have no guaranteed order.
        if (root == null || states == null || states.Count == 0) return;
        List<WeaponEditorPartVisibility> sorted = ClonePartVisibilities(states);
        sorted.Sort(delegate (WeaponEditorPartVisibility a, WeaponEditorPartVisibility b)
        {
            int aDepth = string.IsNullOrEmpty(a.rendererPath) ? 0 : a.rendererPath.Split('/').Length;
            int bDepth = string.IsNullOrEmpty(b.rendererPath) ? 0 : b.rendererPath.Split('/').Length;
            return aDepth.CompareTo(bDepth);
        });
        foreach (WeaponEditorPartVisibility state in sorted) ApplyOnePartVisibility(root, state);
    }

    private void ApplyInvisibleModeToObject(GameObject root, int mode)
    {
        if (root == null) return;
        // Out-of-range modes are clamped: 5 becomes 2 and -1 becomes 0. Inactive renderers are
        // included, so their recorded state is captured too.
        mode = Mathf.Clamp(mode, 0, 2);
        Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);

        for (int i = 0; i < renderers.Length; i++)
        {
            Renderer renderer = renderers[i];
            if (renderer == null) continue;

            bool isParticleRenderer = renderer is ParticleSystemRenderer;
            if (!invisibleOriginalRendererStates.ContainsKey(renderer))
                invisibleOriginalRendererStates[renderer] = renderer.enabled;

            bool originalEnabled = invisibleOriginalRendererStates[renderer];
            bool insideEffectPrefab = false;
            // Walks up from the renderer to the root, looking for an attached effect or explosion
            // prefab container by its name prefix. Mode 1 uses this to leave those renderers
            // alone.
            for (Transform p = renderer.transform; p != null && p != root.transform; p = p.parent)
            {
                if (p.name.StartsWith("__WeaponEditor_EffectPrefab__", StringComparison.Ordinal) ||
                    p.name.StartsWith("__WeaponEditor_ExplosionPrefab__", StringComparison.Ordinal))
                {
                    insideEffectPrefab = true;
                    break;
                }
            }

            if (mode == 0)
            {
                // None must restore everything to its captured original state.
                renderer.enabled = originalEnabled;
            }
            else if (mode == 1)
            {
                // Hides model renderers; particles and added effect prefabs keep their original state.
                renderer.enabled = (isParticleRenderer || insideEffectPrefab) ? originalEnabled : false;
            }
            else
            {
                // Hides every renderer.
                renderer.enabled = false;
            }
        }
    }

    private void RefreshInvisibleModeButtons()
    {
        string path;
        // With no current selection the path becomes null, so both buttons reflect only an entry
        // stored under the empty path, if there is one.
        if (!TryGetCurrentVisibilityPath(out path)) path = null;
        WeaponEditorPartVisibility state = FindPartVisibility(workingPartVisibilities, path);
        bool modelActive = state != null && state.modelInvisible;
        bool particleActive = state != null && state.particleInvisible;

        if (colorPickerPanel != null)
        {
            SetInvisibleButtonState(colorPickerPanel.transform.Find("ToggleSelectedRendererInvisible"), modelActive, "MODEL INVISIBLE");
            SetInvisibleButtonState(colorPickerPanel.transform.Find("ToggleSelectedParticleInvisible"), particleActive, "PARTICLE INVISIBLE");
        }

        // The effect palette window has its own pair of toggle buttons, which are kept in the same
        // state as the Color Lab's.
        if (effectColorPickerBackdrop != null)
        {
            Transform panel = effectColorPickerBackdrop.transform.Find("EffectColorPickerPanel");
            if (panel != null)
            {
                SetInvisibleButtonState(panel.Find("EffectPaletteModelInvisible"), modelActive, "MODEL INVISIBLE");
                SetInvisibleButtonState(panel.Find("EffectPaletteParticleInvisible"), particleActive, "PARTICLE INVISIBLE");
            }
        }
    }

    private void SetInvisibleButtonState(Transform buttonTransform, bool active, string title)
    {
        if (buttonTransform == null) return;
        Text text = buttonTransform.GetComponentInChildren<Text>(true);
        // Rewrites the button label to the given title followed by ": ON" or ": OFF". The button
        // image turns green when the flag is on and returns to the color the buttons were created
        // with when it is off.
        if (text != null) text.text = title + (active ? ": ON" : ": OFF");
        Image image = buttonTransform.GetComponent<Image>();
        if (image != null) image.color = active ? new Color(0.12f, 0.34f, 0.24f, 1f) : new Color(0.20f, 0.24f, 0.29f, 1f);
    }
}
