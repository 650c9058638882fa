/*
 * Builds the editor's modal pickers: a searchable list of projectile prefabs, a projectile colour
 * palette with a brightness slider and visibility toggles, and a picker for explosion or
 * visual-effect prefabs. Each picker is a full-screen backdrop panel under editorCanvas, moved to
 * last sibling so it draws on top. Its close method destroys the backdrop and nulls the cached
 * references, so other methods test the backdrop field to learn whether a picker is open. Lists
 * are copied from cached catalogs into picker-local lists, then filled by a coroutine that
 * restarts on every search keystroke. Colour edits update selectedProjectileBaseColor and
 * selectedProjectileBrightness and refresh the swatch, hex label, highlight and summary; saving
 * turns applyProjectileColor on and then either refreshes the preview or schedules a draft save.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public partial class WeaponEditor
{
/// <summary>
/// Finds a projectile prefab by trimmed, case-insensitive name, first in the rescanned cache and
/// then among every loaded GameObject; returns null for a blank name or when nothing matches.
/// </summary>
private GameObject FindCatalogProjectile(string projectileName)
{
    if (string.IsNullOrWhiteSpace(projectileName))
        return null;

    ScanProjectileCatalog();

    // Entries that compare equal to null (destroyed objects) are skipped.
    foreach (GameObject candidate in cachedProjectilePrefabCandidates)
    {
        if (candidate != null && string.Equals(candidate.name, projectileName.Trim(), StringComparison.OrdinalIgnoreCase))
            return candidate;
    }

    // FindObjectsOfTypeAll also returns assets and inactive objects that belong to no scene, which
    // is what this fallback needs; it is reached only on a cache miss.
    GameObject[] all = Resources.FindObjectsOfTypeAll<GameObject>();
    foreach (GameObject candidate in all)
    {
        // scene.IsValid() is true for objects placed in a loaded scene, so skipping them leaves
        // only prefab assets; names starting with "WeaponEditor" are excluded as well.
        if (candidate == null || candidate.scene.IsValid() || candidate.name.StartsWith("WeaponEditor", StringComparison.OrdinalIgnoreCase))
            continue;

        // A name match alone is not enough: the object must pass IsProjectilePrefab and have no
        // WeaponItem component anywhere below it, so a weapon prefab with the same name is never
        // returned.
        if (string.Equals(candidate.name, projectileName.Trim(), StringComparison.OrdinalIgnoreCase)
            && IsProjectilePrefab(candidate)
            && GetComponentByTypeNameInChildren(candidate, "WeaponItem") == null)
        {
            // Adding the hit to the cache lets the next lookup for this name end in the first
            // loop; Contains prevents duplicate entries.
            if (!cachedProjectilePrefabCandidates.Contains(candidate))
                cachedProjectilePrefabCandidates.Add(candidate);

            return candidate;
        }
    }

    return null;
}

/// <summary>
/// Builds the projectile picker. An open picker is closed first, so only one backdrop and one build
/// coroutine exist at a time; nothing happens without editorCanvas.
/// </summary>
private void OpenProjectilePicker()
{
    if (editorCanvas == null)
        return;

    if (projectilePickerBackdrop != null)
        CloseProjectilePicker();

    ScanProjectileCatalog();
    // Row click handlers hold indices into this copy, so it must stay unchanged while the picker
    // is open; CloseProjectilePicker clears it.
    projectilePickerCandidates.Clear();
    projectilePickerCandidates.AddRange(cachedProjectilePrefabCandidates);

    // Anchors 0..1 stretch the backdrop over the whole canvas, so it blocks clicks on the editor
    // behind the panel.
    projectilePickerBackdrop = CreatePanel(editorCanvas.transform, "ProjectilePickerBackdrop", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, new Color(0.003f, 0.005f, 0.009f, 0.88f));
    projectilePickerBackdrop.transform.SetAsLastSibling();
    GameObject panel = CreatePanel(projectilePickerBackdrop.transform, "ProjectilePickerPanel", new Vector2(0.24f, 0.10f), new Vector2(0.76f, 0.90f), Vector2.zero, Vector2.zero, new Color(0.015f, 0.020f, 0.030f, 0.99f));

    CreateLabel(panel.transform, "ProjectilePickerTitle", "PROJECTILE REPLACER  •  GAME + MODS", new Vector2(0.05f, 0.92f), new Vector2(0.78f, 0.99f), Vector2.zero, Vector2.zero, 16, new Color(0.92f, 0.95f, 1f), TextAnchor.MiddleLeft);
    CreateButton(panel.transform, "ProjectilePickerClose", "X", new Vector2(0.91f, 0.955f), new Vector2(80f, 26f), CloseProjectilePicker, new Color(0.09f, 0.11f, 0.15f, 1f), Color.white);

    projectilePickerSearchInput = CreateInputField(panel.transform, "ProjectilePickerSearch", "Search projectile prefab...", new Vector2(0.50f, 0.875f), new Vector2(430f, 30f));
    // Each keystroke rebuilds the list; the rebuild stops any build still in progress.
    projectilePickerSearchInput.onValueChanged.AddListener(FilterProjectilePickerList);

    GameObject viewport = new GameObject("ProjectilePickerViewport");
    viewport.transform.SetParent(panel.transform, false);
    RectTransform viewportRect = viewport.AddComponent<RectTransform>();
    viewportRect.anchorMin = new Vector2(0.04f, 0.07f);
    viewportRect.anchorMax = new Vector2(0.96f, 0.82f);
    viewportRect.offsetMin = Vector2.zero;
    viewportRect.offsetMax = Vector2.zero;
    Image viewportImage = viewport.AddComponent<Image>();
    viewportImage.color = new Color(0.018f, 0.023f, 0.032f, 1f);
    // The Mask clips rows scrolled outside the viewport; showMaskGraphic keeps its dark background
    // visible.
    viewport.AddComponent<Mask>().showMaskGraphic = true;

    GameObject content = new GameObject("ProjectilePickerContent");
    content.transform.SetParent(viewport.transform, false);
    projectilePickerContentRect = content.AddComponent<RectTransform>();
    // Anchoring to the top edge with a top pivot makes the content grow downward as its height
    // increases, matching the negative y offsets given to rows.
    projectilePickerContentRect.anchorMin = new Vector2(0f, 1f);
    projectilePickerContentRect.anchorMax = new Vector2(1f, 1f);
    projectilePickerContentRect.pivot = new Vector2(0.5f, 1f);
    projectilePickerContentRect.anchoredPosition = Vector2.zero;
    // Height starts at zero and the builder enlarges it row by row, so the scroll range always
    // matches the rows built so far.
    projectilePickerContentRect.sizeDelta = Vector2.zero;
    projectilePickerContent = content.transform;

    projectilePickerScroll = viewport.AddComponent<ScrollRect>();
    projectilePickerScroll.content = projectilePickerContentRect;
    projectilePickerScroll.viewport = viewportRect;
    projectilePickerScroll.horizontal = false;
    projectilePickerScroll.vertical = true;
    projectilePickerScroll.movementType = ScrollRect.MovementType.Clamped;
    projectilePickerScroll.scrollSensitivity = 35f;

    // An empty query matches every candidate because Contains("") is true.
    RebuildProjectilePickerList(string.Empty);
    ApplyDarkTheme();
}

private void FilterProjectilePickerList(string query)
{
    RebuildProjectilePickerList(query ?? string.Empty);
}

/// <summary>
/// Stops the previous build before starting a new one, so two coroutines never append rows to the
/// same content; the coroutine clears the handle itself when it finishes.
/// </summary>
private void RebuildProjectilePickerList(string query)
{
    if (projectilePickerContent == null)
        return;

    if (projectilePickerBuildRoutine != null)
    {
        StopCoroutine(projectilePickerBuildRoutine);
        projectilePickerBuildRoutine = null;
    }

    projectilePickerBuildRoutine = StartCoroutine(RebuildProjectilePickerListIncremental(query ?? string.Empty));
}

/// <summary>
/// Destroys the old rows, keeps candidates whose lowercase name contains the lowercase query, lays
/// them out top-down at fixed offsets, and yields a frame every 250 rows.
/// </summary>
private IEnumerator RebuildProjectilePickerListIncremental(string query)
{
    if (projectilePickerContent == null)
        yield break;

    // Destroy only takes effect at the end of the frame, but new rows are placed by explicit
    // anchoredPosition rather than by child order, so the pending objects do not shift them.
    for (int i = projectilePickerContent.childCount - 1; i >= 0; i--)
        UnityEngine.Object.Destroy(projectilePickerContent.GetChild(i).gameObject);

    // Case-insensitive substring match: the query "TOOTH" matches "projectile_Exp_ToothOverheat".
    string lower = query.Trim().ToLowerInvariant();
    const float rowHeight = 34f;
    const float top = 6f;
    int row = 0;

    for (int i = 0; i < projectilePickerCandidates.Count; i++)
    {
        GameObject candidate = projectilePickerCandidates[i];
        if (candidate == null || !candidate.name.ToLowerInvariant().Contains(lower))
            continue;

        // A C# for loop shares one variable across all iterations, so this per-iteration copy
        // gives each click lambda its own value. It is an index into the full candidate list, not
        // the filtered row number, so filtered rows still select the right prefab.
        int captured = i;
        bool isExpToothOverheat = string.Equals(candidate.name, "projectile_Exp_ToothOverheat", StringComparison.OrdinalIgnoreCase);
        // Only the row with exactly this name gets a star prefix here, plus the amber background
        // and text colour below.
        string displayName = (isExpToothOverheat ? "★ " : string.Empty) + candidate.name;
        // Rows sit on a 34-pixel pitch with 28-pixel height, which leaves 6-pixel gaps: row 0 is
        // at y=6, row 2 at 6+68=74.
        float y = top + (row * rowHeight);

        GameObject rowGo = new GameObject("ProjectilePickerRow_" + i);
        rowGo.transform.SetParent(projectilePickerContent, false);
        RectTransform rowRect = rowGo.AddComponent<RectTransform>();
        rowRect.anchorMin = new Vector2(0f, 1f);
        rowRect.anchorMax = new Vector2(1f, 1f);
        rowRect.pivot = new Vector2(0.5f, 1f);
        rowRect.anchoredPosition = new Vector2(0f, -y);
        rowRect.sizeDelta = new Vector2(0f, 28f);
        Image rowImage = rowGo.AddComponent<Image>();
        rowImage.color = isExpToothOverheat ? new Color(0.08f, 0.045f, 0.015f, 1f) : new Color(0.025f, 0.032f, 0.045f, 1f);
        Button rowButton = rowGo.AddComponent<Button>();
        rowButton.targetGraphic = rowImage;
        // With no transition, hover and press do not change the row colour; only rowImage.color
        // sets it.
        rowButton.transition = Selectable.Transition.None;
        rowButton.onClick.AddListener(() => SelectProjectileFromPicker(captured));

        Text rowText = CreateLabel(rowGo.transform, "ProjectilePickerRowText", displayName, new Vector2(0f, 0f), new Vector2(1f, 1f), new Vector2(10f, 0f), new Vector2(-10f, 0f), 12, isExpToothOverheat ? new Color(1f, 0.78f, 0.24f) : Color.white);
        rowText.alignment = TextAnchor.MiddleLeft;

        // Content height is top + (rows)*34 + 5, so three rows give 6+102+5=113; it is updated per
        // row so the list scrolls correctly while the coroutine is paused.
        projectilePickerContentRect.sizeDelta = new Vector2(0f, top + ((row + 1) * rowHeight) + 5f);
        row++;

        // Spreads large catalogs over several frames; if the build is stopped during a pause, the
        // next rebuild destroys the partial rows.
        if ((row % 250) == 0)
            yield return null;
    }

    // A placeholder row fills the first slot at the same offset and height whenever no candidate
    // was added.
    if (row == 0)
    {
        GameObject emptyGo = new GameObject("ProjectilePickerEmptyRow");
        emptyGo.transform.SetParent(projectilePickerContent, false);
        RectTransform rect = emptyGo.AddComponent<RectTransform>();
        rect.anchorMin = new Vector2(0f, 1f);
        rect.anchorMax = new Vector2(1f, 1f);
        rect.pivot = new Vector2(0.5f, 1f);
        rect.anchoredPosition = new Vector2(0f, -6f);
        rect.sizeDelta = new Vector2(0f, 34f);
        Text empty = CreateLabel(emptyGo.transform, "ProjectilePickerEmptyText", "No projectile prefab loaded in catalog.", new Vector2(0f, 0f), new Vector2(1f, 1f), new Vector2(10f, 0f), new Vector2(-10f, 0f), 12, new Color(0.7f, 0.75f, 0.80f));
        empty.alignment = TextAnchor.MiddleLeft;
    }

    if (projectilePickerScroll != null)
        projectilePickerScroll.normalizedPosition = new Vector2(0f, 1f);

    ApplyDarkTheme();
    // A null handle means no build is running; the stop checks in the rebuild and close methods
    // rely on it.
    projectilePickerBuildRoutine = null;
}

/// <summary>
/// The bounds and null checks cover a stale index or a prefab destroyed after the list was built.
/// </summary>
private void SelectProjectileFromPicker(int index)
{
    if (index < 0 || index >= projectilePickerCandidates.Count || projectilePickerCandidates[index] == null)
        return;

    // The name is read before CloseProjectilePicker clears projectilePickerCandidates; only the
    // name is stored in the input, not the object.
    string name = projectilePickerCandidates[index].name;
    if (replacementProjectileInput != null)
        replacementProjectileInput.text = name;

    CloseProjectilePicker();
    ApplySettingsToPreview();
    UpdateStatus("Projectile selected: " + name + ". Press SAVE to register the weapon.");
}

/// <summary>
/// Blanks the replacement name and reapplies the preview from the current settings.
/// </summary>
private void ClearProjectileSelection()
{
    if (replacementProjectileInput != null)
        replacementProjectileInput.text = string.Empty;

    ApplySettingsToPreview();
    UpdateStatus("Projectile reset to the weapon's original projectile.");
}

/// <summary>
/// Stops the coroutine first so it does not write into destroyed content. Nulling
/// projectilePickerContent makes later rebuild calls return at once. With no picker open, it only
/// resets the fields.
/// </summary>
private void CloseProjectilePicker()
{
    if (projectilePickerBuildRoutine != null)
    {
        StopCoroutine(projectilePickerBuildRoutine);
        projectilePickerBuildRoutine = null;
    }

    // Destroy on the backdrop removes the whole picker hierarchy at the end of the frame; the
    // fields below are nulled right away so open-state checks see it closed immediately.
    if (projectilePickerBackdrop != null)
        Destroy(projectilePickerBackdrop);

    projectilePickerBackdrop = null;
    projectilePickerContent = null;
    projectilePickerContentRect = null;
    projectilePickerScroll = null;
    projectilePickerSearchInput = null;
    projectilePickerCandidates.Clear();
}

/// <summary>
/// Unlike the projectile picker, a picker that is already open is only brought to the front and
/// keeps its state.
/// </summary>
private void OpenProjectileColorPicker()
{
    if (projectileColorPickerBackdrop != null)
    {
        projectileColorPickerBackdrop.transform.SetAsLastSibling();
        return;
    }

    if (editorCanvas == null)
        return;

    GameObject backdrop = CreatePanel(editorCanvas.transform, "ProjectileColorPickerBackdrop", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, new Color(0.003f, 0.005f, 0.009f, 0.90f));
    projectileColorPickerBackdrop = backdrop;
    projectileColorPickerBackdrop.transform.SetAsLastSibling();
    GameObject panel = CreatePanel(backdrop.transform, "ProjectileColorPickerPanel", new Vector2(0.22f, 0.20f), new Vector2(0.78f, 0.80f), Vector2.zero, Vector2.zero, new Color(0.010f, 0.018f, 0.022f, 0.99f));

    CreateLabel(panel.transform, "ProjectileColorPickerTitle", "PROJECTILE COLOR PALETTE", new Vector2(0.06f, 0.88f), new Vector2(0.72f, 0.97f), Vector2.zero, Vector2.zero, 16, new Color(0.90f, 0.92f, 0.94f), TextAnchor.MiddleLeft);
    CreateButton(panel.transform, "ProjectileColorPickerClose", "X", new Vector2(0.91f, 0.925f), new Vector2(80f, 28f), CloseProjectileColorPicker, new Color(0.09f, 0.11f, 0.15f, 1f), Color.white);

    // The palette is built before the highlight refresh at the end, which indexes its buttons; the
    // brightness slider starts from selectedProjectileBrightness.
    CreateProjectileColorPalette(panel.transform);
    CreateProjectileBrightnessControl(panel.transform);

    GameObject swatch = new GameObject("ProjectileColorSwatch");
    swatch.transform.SetParent(panel.transform, false);
    RectTransform swatchRect = swatch.AddComponent<RectTransform>();
    swatchRect.anchorMin = new Vector2(0.08f, 0.075f);
    swatchRect.anchorMax = new Vector2(0.18f, 0.180f);
    swatchRect.offsetMin = Vector2.zero;
    swatchRect.offsetMax = Vector2.zero;
    // The swatch colour is set by UpdateProjectileColorPickerPreview below.
    projectileColorSwatch = swatch.AddComponent<Image>();

    projectileColorHexLabel = CreateLabel(panel.transform, "ProjectileColorHexPreview", "#FFFFFF", new Vector2(0.21f, 0.080f), new Vector2(0.44f, 0.170f), Vector2.zero, Vector2.zero, 18, new Color(0.92f, 0.94f, 0.96f), TextAnchor.MiddleLeft);
    CreateLabel(panel.transform, "ProjectileColorPickerHelp", "Live preview. Press SAVE to keep edits.", new Vector2(0.08f, 0.245f), new Vector2(0.66f, 0.275f), Vector2.zero, Vector2.zero, 10, new Color(0.70f, 0.75f, 0.80f), TextAnchor.MiddleLeft);
    CreateButton(panel.transform, "SaveProjectileColorPicker", "SAVE", new Vector2(0.78f, 0.125f), new Vector2(125f, 34f), ApplyProjectileColorPicker, new Color(0.84f, 0.87f, 0.89f, 1f), new Color(0.08f, 0.10f, 0.12f, 1f));
    CreateButton(panel.transform, "ProjectilePaletteModelInvisible", "MODEL INVISIBLE: OFF", new Vector2(0.30f, 0.045f), new Vector2(170f, 25f), ToggleProjectileModelInvisible, new Color(0.035f, 0.045f, 0.055f, 1f), Color.white);
    CreateButton(panel.transform, "ProjectilePaletteParticleInvisible", "PARTICLE INVISIBLE: OFF", new Vector2(0.70f, 0.045f), new Vector2(185f, 25f), ToggleProjectileParticleInvisible, new Color(0.035f, 0.045f, 0.055f, 1f), Color.white);
    // Seeds the swatch and hex label from the current draft colour before any palette click.
    UpdateProjectileColorPickerPreview(selectedProjectileBaseColor);
    UpdateProjectileBrightnessLabel();
    UpdateProjectileVisibilityButtons();
    RefreshProjectileColorPaletteHighlight();
    ApplyDarkTheme();
}

/// <summary>
/// Builds a 9 × 16 grid of 144 swatch buttons. Colours and buttons are appended in the same order,
/// so index i refers to the same entry in both lists, and the index from
/// FindNearestProjectilePaletteColor selects the matching button.
/// </summary>
private void CreateProjectileColorPalette(Transform parent)
{
    projectilePaletteColors.Clear();
    projectilePaletteButtons.Clear();
    selectedProjectilePaletteIndex = -1;

    const int rows = 9;
    const int columns = 16;
    const float buttonW = 22f;
    const float buttonH = 20f;
    const float stepX = 21.5f;
    const float stepY = 20.5f;

    for (int row = 0; row < rows; row++)
    {
        for (int column = 0; column < columns; column++)
        {
            Color color = GetStandardPaletteColor(row, column);
            projectilePaletteColors.Add(color);

            GameObject button = new GameObject("ProjectilePaletteColor_" + row + "_" + column);
            button.transform.SetParent(parent, false);
            RectTransform rect = button.AddComponent<RectTransform>();
            rect.anchorMin = new Vector2(0.5f, 0.77f);
            rect.anchorMax = new Vector2(0.5f, 0.77f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            // The grid is centred on the anchor: column 0 sits at -161.25 and column 15 at -161.25
            // + 15*21.5 = 161.25. Rows step down from -18, so row 8 is at -182.
            rect.anchoredPosition = new Vector2(-161.25f + (column * stepX), -18f - (row * stepY));
            // Buttons are 22 wide on a 21.5 step, so neighbours overlap by half a pixel.
            rect.sizeDelta = new Vector2(buttonW, buttonH);

            Image image = button.AddComponent<Image>();
            // The outer image is the frame that RefreshProjectileColorPaletteHighlight turns
            // orange; the inner child, inset 1.3 pixels, shows the colour.
            image.color = new Color(0.035f, 0.040f, 0.052f, 1f);
            Button buttonComponent = button.AddComponent<Button>();
            buttonComponent.targetGraphic = image;
            buttonComponent.transition = Selectable.Transition.None;
            // Read after the Add, so this is the index of this button's own colour; the lambda
            // looks the colour up in the list at click time.
            int capturedIndex = projectilePaletteColors.Count - 1;
            buttonComponent.onClick.AddListener(() => SelectProjectilePaletteColor(projectilePaletteColors[capturedIndex]));
            projectilePaletteButtons.Add(buttonComponent);

            GameObject inner = new GameObject("ProjectilePaletteSwatch");
            inner.transform.SetParent(button.transform, false);
            RectTransform innerRect = inner.AddComponent<RectTransform>();
            innerRect.anchorMin = Vector2.zero;
            innerRect.anchorMax = Vector2.one;
            innerRect.offsetMin = new Vector2(1.3f, 1.3f);
            innerRect.offsetMax = new Vector2(-1.3f, -1.3f);
            Image innerImage = inner.AddComponent<Image>();
            innerImage.color = color;
            // The inner swatch ignores raycasts, so clicks land on the outer image that is the
            // button's target.
            innerImage.raycastTarget = false;
        }
    }
}

/// <summary>
/// Returns the palette index with the smallest squared RGB distance, ignoring alpha; strict
/// less-than keeps the first entry on ties. For example, (1,0.5,0) against (1,0.4,0) scores 0.01.
/// Returns -1 while the palette is empty, so no button is highlighted.
/// </summary>
private int FindNearestProjectilePaletteColor(Color color)
{
    if (projectilePaletteColors.Count == 0)
        return -1;

    float best = float.MaxValue;
    // Starting at 0 is harmless because the first finite distance is always below float.MaxValue
    // and replaces it.
    int index = 0;
    for (int i = 0; i < projectilePaletteColors.Count; i++)
    {
        Color palette = projectilePaletteColors[i];
        float dr = color.r - palette.r;
        float dg = color.g - palette.g;
        float db = color.b - palette.b;
        float distance = (dr * dr) + (dg * dg) + (db * db);
        if (distance < best)
        {
            best = distance;
            index = i;
        }
    }

    return index;
}

/// <summary>
/// The nearest swatch is marked even when the base colour is not exactly a palette entry; the
/// selected one gets an orange frame and a 1.08 scale, and all others are reset.
/// </summary>
private void RefreshProjectileColorPaletteHighlight()
{
    selectedProjectilePaletteIndex = FindNearestProjectilePaletteColor(selectedProjectileBaseColor);

    for (int i = 0; i < projectilePaletteButtons.Count; i++)
    {
        Button button = projectilePaletteButtons[i];
        if (button == null)
            continue;

        Image image = button.GetComponent<Image>();
        bool selected = i == selectedProjectilePaletteIndex;
        if (image != null)
            image.color = selected ? new Color(1f, 0.61f, 0.12f, 1f) : new Color(0.035f, 0.040f, 0.045f, 1f);

        button.transform.localScale = selected ? Vector3.one * 1.08f : Vector3.one;
    }
}

/// <summary>
/// The slider works on a 0..1 scale that BrightnessToSliderValue and SliderValueToBrightness
/// convert to and from the brightness factor shown in the labels.
/// </summary>
private void CreateProjectileBrightnessControl(Transform parent)
{
    CreateLabel(parent, "ProjectileBrightnessLabel", "BRIGHTNESS / GLOW ×", new Vector2(0.08f, 0.205f), new Vector2(0.36f, 0.245f), Vector2.zero, Vector2.zero, 12, new Color(0.90f, 0.92f, 0.94f), TextAnchor.MiddleLeft);
    projectileBrightnessValueText = CreateLabel(parent, "ProjectileBrightnessValue", "1.00×", new Vector2(0.81f, 0.205f), new Vector2(0.92f, 0.245f), Vector2.zero, Vector2.zero, 12, new Color(0.90f, 0.92f, 0.94f), TextAnchor.MiddleRight);
    CreateLabel(parent, "ProjectileBrightnessMin", "0.1× dark", new Vector2(0.08f, 0.175f), new Vector2(0.22f, 0.2f), Vector2.zero, Vector2.zero, 9, new Color(0.68f, 0.73f, 0.78f), TextAnchor.MiddleLeft);
    CreateLabel(parent, "ProjectileBrightnessMax", "10× glow", new Vector2(0.78f, 0.175f), new Vector2(0.92f, 0.2f), Vector2.zero, Vector2.zero, 9, new Color(0.68f, 0.73f, 0.78f), TextAnchor.MiddleRight);

    projectileBrightnessSlider = CreateEffectColorSlider(parent, "ProjectileBrightnessSlider", "", 0.185f, BrightnessToSliderValue(selectedProjectileBrightness));
    projectileBrightnessSlider.minValue = 0f;
    projectileBrightnessSlider.maxValue = 1f;
    // The value is set again after the range is fixed to 0..1, so it is read within that range.
    projectileBrightnessSlider.value = BrightnessToSliderValue(selectedProjectileBrightness);
    // The slider value passed in is ignored; the handler reads the slider's value itself.
    projectileBrightnessSlider.onValueChanged.AddListener(delegate(float ignored) { OnProjectileBrightnessChanged(); });
}

/// <summary>
/// A palette click replaces only the base colour; brightness is kept.
/// </summary>
private void SelectProjectilePaletteColor(Color color)
{
    selectedProjectileBaseColor = color;
    UpdateProjectileColorPickerPreview(color);
    RefreshProjectileColorPaletteHighlight();
    UpdateProjectileBrightnessLabel();
    UpdateProjectileColorSummary();
}

/// <summary>
/// If the slider is gone, brightness stays as it was, but the preview, label and summary still
/// refresh.
/// </summary>
private void OnProjectileBrightnessChanged()
{
    if (projectileBrightnessSlider != null)
        selectedProjectileBrightness = SliderValueToBrightness(projectileBrightnessSlider.value);
    UpdateProjectileColorPickerPreview(selectedProjectileBaseColor);
    UpdateProjectileBrightnessLabel();
    UpdateProjectileColorSummary();
}

private void UpdateProjectileBrightnessLabel()
{
    if (projectileBrightnessValueText != null)
        projectileBrightnessValueText.text = selectedProjectileBrightness.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + "×";
}

/// <summary>
/// The swatch shows the base colour multiplied by brightness, with each channel clamped to 0..1 and
/// alpha forced to 1; the hex label shows only the unmultiplied base colour.
/// </summary>
private void UpdateProjectileColorPickerPreview(Color color)
{
    selectedProjectileBaseColor = color;
    Color previewColor = MultiplyColorBrightness(selectedProjectileBaseColor, selectedProjectileBrightness);
    if (projectileColorSwatch != null)
        projectileColorSwatch.color = new Color(Mathf.Clamp01(previewColor.r), Mathf.Clamp01(previewColor.g), Mathf.Clamp01(previewColor.b), 1f);
    if (projectileColorHexLabel != null)
        projectileColorHexLabel.text = "#" + ColorToHex(selectedProjectileBaseColor);
}

/// <summary>
/// Updates the summary text outside the picker, so it is still current after the picker closes;
/// brightness is passed through NormalizeColorBrightness first.
/// </summary>
private void UpdateProjectileColorSummary()
{
    if (projectileColorSummaryText != null)
        projectileColorSummaryText.text = "#" + ColorToHex(selectedProjectileBaseColor) + "  •  " + NormalizeColorBrightness(selectedProjectileBrightness).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + "×";
}

/// <summary>
/// With a preview model the new setting is applied to it; without one, only a draft save is
/// scheduled.
/// </summary>
private void ToggleProjectileColor()
{
    applyProjectileColor = !applyProjectileColor;
    UpdateProjectileTintButton();
    UpdateProjectileColorSummary();
    if (previewModel != null)
        ApplySettingsToPreview();
    else
        ScheduleCurrentWeaponDraftSave();
    UpdateStatus(applyProjectileColor ? "Projectile tint ON" : "Projectile tint OFF");
}

private void UpdateProjectileTintButton()
{
    // Transform.Find with a plain name searches only the canvas's direct children, so the toggle
    // must be parented directly under editorCanvas.
    Transform button = editorCanvas != null ? editorCanvas.transform.Find("ProjectileTintToggle") : null;
    Text text = button != null ? button.GetComponentInChildren<Text>(true) : null;
    if (text != null)
        text.text = applyProjectileColor ? "ON" : "OFF";
}

/// <summary>
/// The paths must match the panel and button names given in OpenProjectileColorPicker; if the
/// picker is closed, nothing happens.
/// </summary>
private void UpdateProjectileVisibilityButtons()
{
    if (projectileColorPickerBackdrop == null)
        return;

    Transform modelButton = projectileColorPickerBackdrop.transform.Find("ProjectileColorPickerPanel/ProjectilePaletteModelInvisible");
    Text modelText = modelButton != null ? modelButton.GetComponentInChildren<Text>(true) : null;
    if (modelText != null)
        modelText.text = "MODEL INVISIBLE: " + (projectileModelInvisible ? "ON" : "OFF");

    Transform particleButton = projectileColorPickerBackdrop.transform.Find("ProjectileColorPickerPanel/ProjectilePaletteParticleInvisible");
    Text particleText = particleButton != null ? particleButton.GetComponentInChildren<Text>(true) : null;
    if (particleText != null)
        particleText.text = "PARTICLE INVISIBLE: " + (projectileParticleInvisible ? "ON" : "OFF");
}

/// <summary>
/// Both visibility toggles only flip their flag and relabel the button; they do not refresh the
/// preview or schedule a save.
/// </summary>
private void ToggleProjectileModelInvisible()
{
    projectileModelInvisible = !projectileModelInvisible;
    UpdateProjectileVisibilityButtons();
}

private void ToggleProjectileParticleInvisible()
{
    projectileParticleInvisible = !projectileParticleInvisible;
    UpdateProjectileVisibilityButtons();
}

/// <summary>
/// Colour and brightness already live in fields from the live edits, so saving forces the tint on,
/// closes the picker and then commits through the preview or a draft save.
/// </summary>
private void ApplyProjectileColorPicker()
{
    applyProjectileColor = true;
    UpdateProjectileTintButton();
    UpdateProjectileColorSummary();
    CloseProjectileColorPicker();
    if (previewModel != null)
        ApplySettingsToPreview();
    else
        ScheduleCurrentWeaponDraftSave();
    UpdateStatus("Projectile color saved to the current draft. Press SAVE to register the weapon.");
}

/// <summary>
/// Clearing the palette lists makes FindNearestProjectilePaletteColor return -1 until the picker
/// reopens; the chosen base colour and brightness stay set.
/// </summary>
private void CloseProjectileColorPicker()
{
    if (projectileColorPickerBackdrop != null)
        Destroy(projectileColorPickerBackdrop);

    projectileColorPickerBackdrop = null;
    projectileBrightnessSlider = null;
    projectileBrightnessValueText = null;
    projectileColorSwatch = null;
    projectileColorHexLabel = null;
    projectilePaletteColors.Clear();
    projectilePaletteButtons.Clear();
    selectedProjectilePaletteIndex = -1;
}

/// <summary>
/// Uses the same layout as the projectile picker; the flag chooses the explosion or effect catalog
/// and the title, and is stored in prefabPickerShowsExplosions.
/// </summary>
private void OpenPrefabPicker(bool explosions)
{
    if (editorCanvas == null)
        return;

    if (prefabPickerBackdrop != null)
        ClosePrefabPicker();

    prefabPickerShowsExplosions = explosions;
    ScanPrefabCatalogs();
    prefabPickerCandidates.Clear();
    // A copy, as with the projectile picker, so the list stays fixed while the picker is open.
    prefabPickerCandidates.AddRange(explosions ? cachedExplosionPrefabCandidates : cachedEffectPrefabCandidates);

    prefabPickerBackdrop = CreatePanel(editorCanvas.transform, "PrefabPickerBackdrop", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, new Color(0.30f, 0.31f, 0.32f, 0.52f));
    prefabPickerBackdrop.transform.SetAsLastSibling();
    GameObject panel = CreatePanel(prefabPickerBackdrop.transform, "PrefabPickerPanel", new Vector2(0.24f, 0.10f), new Vector2(0.76f, 0.90f), Vector2.zero, Vector2.zero, new Color(0.015f, 0.020f, 0.030f, 0.99f));

    string title = explosions ? "SKILLS / BURSTS (GAME + MODS)" : "PARTICLES / VISUAL EFFECTS (GAME + MODS)";
    CreateLabel(panel.transform, "PrefabPickerTitle", title, new Vector2(0.05f, 0.92f), new Vector2(0.78f, 0.99f), Vector2.zero, Vector2.zero, 16, new Color(0.92f, 0.95f, 1f), TextAnchor.MiddleLeft);
    CreateButton(panel.transform, "PrefabPickerClose", "X", new Vector2(0.91f, 0.955f), new Vector2(80f, 26f), ClosePrefabPicker, new Color(0.09f, 0.11f, 0.15f, 1f), Color.white);

    prefabPickerSearchInput = CreateInputField(panel.transform, "PrefabPickerSearch", "Search visual effects...", new Vector2(0.50f, 0.875f), new Vector2(430f, 30f));
    prefabPickerSearchInput.onValueChanged.AddListener(FilterPrefabPickerList);

    GameObject viewport = new GameObject("PrefabPickerViewport");
    viewport.transform.SetParent(panel.transform, false);
    RectTransform viewportRect = viewport.AddComponent<RectTransform>();
    viewportRect.anchorMin = new Vector2(0.04f, 0.07f);
    viewportRect.anchorMax = new Vector2(0.96f, 0.82f);
    viewportRect.offsetMin = Vector2.zero;
    viewportRect.offsetMax = Vector2.zero;
    Image viewportImage = viewport.AddComponent<Image>();
    viewportImage.color = new Color(0.018f, 0.023f, 0.032f, 1f);
    viewport.AddComponent<Mask>().showMaskGraphic = true;

    GameObject content = new GameObject("PrefabPickerContent");
    content.transform.SetParent(viewport.transform, false);
    prefabPickerContentRect = content.AddComponent<RectTransform>();
    prefabPickerContentRect.anchorMin = new Vector2(0f, 1f);
    prefabPickerContentRect.anchorMax = new Vector2(1f, 1f);
    prefabPickerContentRect.pivot = new Vector2(0.5f, 1f);
    prefabPickerContentRect.anchoredPosition = Vector2.zero;
    prefabPickerContentRect.sizeDelta = Vector2.zero;
    prefabPickerContent = content.transform;

    prefabPickerScroll = viewport.AddComponent<ScrollRect>();
    prefabPickerScroll.content = prefabPickerContentRect;
    prefabPickerScroll.viewport = viewportRect;
    prefabPickerScroll.horizontal = false;
    prefabPickerScroll.vertical = true;
    prefabPickerScroll.movementType = ScrollRect.MovementType.Clamped;
    prefabPickerScroll.scrollSensitivity = 35f;

    RebuildPrefabPickerList(string.Empty);
    ApplyDarkTheme();
}

private void FilterPrefabPickerList(string query)
{
    RebuildPrefabPickerList(query ?? string.Empty);
}

/// <summary>
/// True when the object or any descendant, inactive ones included, has a ParticleSystem,
/// TrailRenderer or LineRenderer, or a component found by the type name "UnitEffectBase".
/// </summary>
private bool HasVisualEffect(GameObject candidate)
{
    return candidate != null &&
        (GetComponentByTypeNameInChildren(candidate, "UnitEffectBase") != null ||
            candidate.GetComponentInChildren<ParticleSystem>(true) != null ||
            candidate.GetComponentInChildren<TrailRenderer>(true) != null ||
            candidate.GetComponentInChildren<LineRenderer>(true) != null);
}
}
