using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public partial class WeaponEditor : BaseUnityPlugin
{
    /// <summary>
    /// Row index for the next prefab picker row. ScanPrefabPickerRoot sets it to 0, and
    /// AddFieldButton reads it and then increments it.
    /// </summary>
    private int prefabPickerRowCount;

    /// <summary>
    /// Walks up from the candidate itself to the nearest object that has a "WeaponItem" component.
    /// If no such ancestor exists, the candidate comes back unchanged, and null stays null.
    /// </summary>
    private GameObject FindWeaponRoot(GameObject candidate)
    {
        for (Transform t = candidate != null ? candidate.transform : null; t != null; t = t.parent)
            if (GetComponentByTypeName(t.gameObject, "WeaponItem") != null) return t.gameObject;
        return candidate;
    }

    private string GetWeaponDisplayName(GameObject candidate)
    {
        if (candidate == null) return string.Empty;
        // The entity name is read from the weapon root, not from the candidate, so a child mesh
        // shows the weapon's name.
        object entityName = GetMemberValue(GetMemberValue(GetComponentByTypeName(FindWeaponRoot(candidate), "WeaponItem"), "Entity"), "Name");
        // A missing or empty entity name falls back to the candidate's own object name, not the
        // root's.
        return entityName != null && !string.IsNullOrEmpty(entityName.ToString()) ? entityName.ToString() : candidate.name;
    }

    /// <summary>
    /// Drafts are keyed by the root object's name, so weapons whose roots share a name share one
    /// draft entry.
    /// </summary>
    private string GetWeaponDraftKey(GameObject source)
    {
        GameObject root = FindWeaponRoot(source);
        return root != null ? root.name : string.Empty;
    }

    private void ScheduleCurrentWeaponDraftSave()
    {
        // Restarting the coroutine on each call means a burst of edits writes only once, 0.5 s
        // after the last edit.
        if (weaponDraftSaveRoutine != null) StopCoroutine(weaponDraftSaveRoutine);
        weaponDraftSaveRoutine = StartCoroutine(SaveWeaponDraftAfterDelay());
    }

    private IEnumerator SaveWeaponDraftAfterDelay()
    {
        // Realtime wait, so the save still happens while Time.timeScale is 0.
        yield return new WaitForSecondsRealtime(0.5f);
        // Cleared before saving so that SaveCurrentWeaponDraftNow does not stop the coroutine it
        // is running inside.
        weaponDraftSaveRoutine = null;
        SaveCurrentWeaponDraftNow();
    }

    private void SaveCurrentWeaponDraftNow()
    {
        // An immediate save cancels any pending delayed save, so the same draft is not written
        // twice.
        if (weaponDraftSaveRoutine != null) { StopCoroutine(weaponDraftSaveRoutine); weaponDraftSaveRoutine = null; }
        // Nothing is saved without a preview model and a selection index inside weaponCandidates.
        if (previewModel == null || selectedWeaponIndex < 0 || selectedWeaponIndex >= weaponCandidates.Count) return;
        string key = GetWeaponDraftKey(weaponCandidates[selectedWeaponIndex]);
        if (string.IsNullOrEmpty(key)) return;
        // Replaces any earlier draft under the same key; the root transform is stored alongside
        // the field values.
        weaponDrafts[key] = new WeaponDraftRecord
        {
            key = key,
            settings = ReadSettingsFromInputs(),
            rootPositionOffset = previewRootPositionOffset,
            rootEulerAngles = previewModel.transform.localEulerAngles,
            rootLocalScale = previewModel.transform.localScale,
            hasRootTransform = true
        };
        // Every save rewrites the whole draft file with all drafts, not just the changed one.
        WriteRecordLines(WeaponDraftsPath, weaponDrafts.Values, "drafts");
    }

    private void OpenWeaponBuilder()
    {
        // An open editor is never built twice; the canvas field is the open flag.
        if (editorCanvas != null) return;
        editorCanvas = new GameObject("WeaponEditorCanvas");
        Canvas canvas = editorCanvas.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // Order 5000 puts the editor above overlay canvases that have a lower sorting order.
        canvas.sortingOrder = 5000;
        editorCanvas.AddComponent<CanvasScaler>();
        // Without a GraphicRaycaster on the canvas, no button, field or slider here receives
        // clicks.
        editorCanvas.AddComponent<GraphicRaycaster>();
        Transform root = editorCanvas.transform;
        // The prefab picker calls EventSystem.current without a check, so a scene without one
        // gets the editor's own, which goes with the canvas.
        if (EventSystem.current == null)
        {
            GameObject eventSystem = new GameObject("WeaponEditorEventSystem");
            eventSystem.transform.SetParent(root, false);
            eventSystem.AddComponent<EventSystem>();
            eventSystem.AddComponent<StandaloneInputModule>();
        }

        // Backgrounds take no raycasts, so a drag on the preview image can start.
        CreatePanel(root, "EditorCanvasBackground", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, new Color(0.008f, 0.011f, 0.017f, 0.96f)).GetComponent<Image>().raycastTarget = false;
        CreatePanel(root, "LeftPanelBG", new Vector2(0.008f, 0.1f), new Vector2(0.265f, 0.992f), Vector2.zero, Vector2.zero, new Color(0.008f, 0.011f, 0.017f, 1f)).GetComponent<Image>().raycastTarget = false;

        GameObject listPanel = CreatePanel(root, "WeaponListPanel", new Vector2(0.018f, 0.63f), new Vector2(0.255f, 0.985f), Vector2.zero, Vector2.zero, new Color(0.018f, 0.022f, 0.03f, 1f));
        weaponSearchInput = CreateInputField(listPanel.transform, "WeaponSearchInput", "Search weapons...", new Vector2(0.5f, 0.935f), new Vector2(420f, 30f));
        // Every keystroke rebuilds the list. RebuildWeaponList stops the previous build, so only
        // the latest query's rows finish.
        weaponSearchInput.onValueChanged.AddListener(delegate(string ignored) { RebuildWeaponList(); });
        GameObject viewport = CreatePanel(listPanel.transform, "Viewport", new Vector2(0.03f, 0.03f), new Vector2(0.93f, 0.86f), Vector2.zero, Vector2.zero, new Color(0.014f, 0.018f, 0.025f, 1f));
        // Clips list rows that scroll outside the viewport.
        viewport.AddComponent<RectMask2D>();
        GameObject content = new GameObject("WeaponListContent");
        content.transform.SetParent(viewport.transform, false);
        weaponListContentRect = content.AddComponent<RectTransform>();
        weaponListContentRect.anchorMin = new Vector2(0f, 1f);
        weaponListContentRect.anchorMax = new Vector2(1f, 1f);
        // Top anchors and a top pivot make the content grow downward from the top edge as rows are
        // added.
        weaponListContentRect.pivot = new Vector2(0.5f, 1f);
        weaponListContentRect.anchoredPosition = Vector2.zero;
        weaponListContentRect.sizeDelta = Vector2.zero;
        weaponListContent = content.transform;
        GameObject scrollbarObject = CreatePanel(listPanel.transform, "WeaponListScrollbar", new Vector2(0.94f, 0.03f), new Vector2(0.975f, 0.86f), Vector2.zero, Vector2.zero, new Color(0.025f, 0.032f, 0.044f, 1f));
        GameObject handle = CreatePanel(scrollbarObject.transform, "Handle", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, new Color(0.22f, 0.27f, 0.34f, 1f));
        weaponListScrollbar = scrollbarObject.AddComponent<Scrollbar>();
        weaponListScrollbar.handleRect = handle.GetComponent<RectTransform>();
        weaponListScrollbar.targetGraphic = handle.GetComponent<Image>();
        // BottomToTop matches the ScrollRect convention that a vertical value of 1 means the top.
        weaponListScrollbar.direction = Scrollbar.Direction.BottomToTop;
        weaponListScroll = viewport.AddComponent<ScrollRect>();
        weaponListScroll.content = weaponListContentRect;
        weaponListScroll.viewport = viewport.GetComponent<RectTransform>();
        weaponListScroll.horizontal = false;
        // Clamped stops the list from being dragged past its first or last row.
        weaponListScroll.movementType = ScrollRect.MovementType.Clamped;
        weaponListScroll.scrollSensitivity = 35f;
        weaponListScroll.verticalScrollbar = weaponListScrollbar;

        CreatePanel(root, "PreviewBackground", new Vector2(0.59f, 0.08f), new Vector2(0.985f, 0.94f), Vector2.zero, Vector2.zero, new Color(0.012f, 0.016f, 0.024f, 1f)).GetComponent<Image>().raycastTarget = false;
        CreatePanel(root, "WeaponPreviewBorder", new Vector2(0.595f, 0.09f), new Vector2(0.98f, 0.93f), Vector2.zero, Vector2.zero, new Color(0.006f, 0.008f, 0.013f, 0.98f)).GetComponent<Image>().raycastTarget = false;
        GameObject previewObject = new GameObject("WeaponPreviewImage");
        previewObject.transform.SetParent(root, false);
        RectTransform previewRect = previewObject.AddComponent<RectTransform>();
        previewRect.anchorMin = new Vector2(0.6f, 0.1f);
        previewRect.anchorMax = new Vector2(0.975f, 0.92f);
        previewRect.offsetMin = Vector2.zero;
        previewRect.offsetMax = Vector2.zero;
        previewImage = previewObject.AddComponent<RawImage>();
        // White leaves the render texture's colours unchanged. This image is the raycast target
        // the backgrounds above step aside for.
        previewImage.color = Color.white;
        selectedModelText = CreateLabel(root, "SelectedModelText", "Name: None", new Vector2(0.6f, 0.94f), new Vector2(0.84f, 0.99f), Vector2.zero, Vector2.zero, 11, Color.white, TextAnchor.MiddleLeft);
        CreateButton(root, "GizmoModeMove", "MOVE", new Vector2(0.87f, 0.965f), new Vector2(62f, 24f), () => { SetModelPartGizmoMode("MOVE"); });
        CreateButton(root, "GizmoModeRotate", "ROTATE", new Vector2(0.91f, 0.965f), new Vector2(62f, 24f), () => { SetModelPartGizmoMode("ROTATE"); });
        CreateButton(root, "GizmoModeScale", "SCALE", new Vector2(0.95f, 0.965f), new Vector2(62f, 24f), () => { SetModelPartGizmoMode("SCALE"); });

        CreateSettingsPanel(root);
        CreateTransformExplorer(root);
        CreateTransformInspector(root);
        CreateButton(root, "ShowSavedWeapons", "SAVED WEAPONS", new Vector2(0.136f, 0.19f), new Vector2(210f, 26f), ToggleSavedWeaponList);
        CreateButton(root, "AddModelPart", "ADD MODEL PART", new Vector2(0.075f, 0.15f), new Vector2(130f, 26f), OpenModelPartPicker);
        CreateButton(root, "NextModelPart", "NEXT PART", new Vector2(0.2f, 0.15f), new Vector2(110f, 26f), SelectNextModelPart);
        saveWeaponNameInput = CreateInputField(root, "SaveWeaponNameInput", "Saved weapon name", new Vector2(0.075f, 0.06f), new Vector2(240f, 30f));
        CreateButton(root, "Save", "SAVE", new Vector2(0.165f, 0.06f), new Vector2(90f, 30f), SaveCurrentWeapon, new Color(0.78f, 0.81f, 0.83f, 1f), new Color(0.13f, 0.15f, 0.17f, 1f));
        CreateButton(root, "DeleteSavedWeapon", "DELETE SAVED", new Vector2(0.225f, 0.06f), new Vector2(100f, 30f), DeleteSelectedSavedWeapon, new Color(0.30f, 0.075f, 0.085f, 1f), Color.white);
        statusText = CreateLabel(root, "StatusText", string.Empty, new Vector2(0.59f, 0.015f), new Vector2(0.9f, 0.07f), Vector2.zero, Vector2.zero, 12, Color.white, TextAnchor.MiddleLeft);
        CreateButton(root, "Close", "CLOSE", new Vector2(0.945f, 0.043f), new Vector2(90f, 30f), CloseWeaponBuilder);

        previewStage = new GameObject("WeaponEditorPreviewStage");
        previewStage.layer = PreviewLayer;
        previewCameraObject = new GameObject("WeaponEditorPreviewCamera");
        // The camera sits at z -5 with the default forward (+z), so it looks at the origin, where
        // the stage is.
        previewCameraObject.transform.position = new Vector3(0f, 0f, -5f);
        previewCamera = previewCameraObject.AddComponent<Camera>();
        // The camera and light only see PreviewLayer, so scene objects never appear in the preview
        // and the scene is not lit by this light.
        previewCamera.cullingMask = 1 << PreviewLayer;
        previewCamera.clearFlags = CameraClearFlags.SolidColor;
        previewCamera.backgroundColor = new Color(0.03f, 0.035f, 0.045f, 1f);
        previewCamera.fieldOfView = 35f;
        previewLightObject = new GameObject("WeaponEditorPreviewLight");
        previewLightObject.transform.rotation = Quaternion.Euler(30f, -30f, 0f);
        Light light = previewLightObject.AddComponent<Light>();
        light.type = LightType.Directional;
        light.cullingMask = 1 << PreviewLayer;
        // Runs only after both the camera and the image exist; the method returns early otherwise.
        CreateOrResizePreviewTexture();

        HookSettingsDraftAutosave();
        SetSettingsTab("STATS");
        UpdateGizmoModeButtonStates();
        // The catalogue is scanned once per session; the count shown in the status below comes
        // from this synchronous scan.
        if (!weaponCatalogScanned) ScanWeaponCatalog();
        RebuildWeaponList();
        ApplyDarkTheme();
        UpdateStatus("Status: " + weaponCandidates.Count + " weapons loaded. Select one to preview.");
    }

    private void ScanWeaponCatalog()
    {
        // The display-name cache is cleared together with the candidates it was built for.
        weaponCandidates.Clear();
        weaponDisplayNameCache.Clear();
        List<GameObject> found = InvokeWeaponAccessor(GetContentDatabaseInstance(), "GetAllWeapons");
        // The content database accessor is tried first; the Landfall database is only used when it
        // gives nothing.
        if (found == null || found.Count == 0) found = GetLandfallWeapons(GetLandfallContentDatabase());
        HashSet<int> seen = new HashSet<int>();
        // Null entries and repeated instances are dropped; the first occurrence keeps its place in
        // the order.
        foreach (GameObject weapon in found) if (weapon != null && seen.Add(weapon.GetInstanceID())) weaponCandidates.Add(weapon);
        // Set even when nothing was found, so later opens do not rescan.
        weaponCatalogScanned = true;
        Logger.LogInfo("Weapon catalog scanned: " + weaponCandidates.Count + " weapons.");
    }

    private void RebuildWeaponList()
    {
        if (!weaponCatalogScanned) ScanWeaponCatalog();
        // Only one list build runs at a time, so rows from an old and a new build never
        // interleave.
        if (weaponListBuildRoutine != null) StopCoroutine(weaponListBuildRoutine);
        weaponListBuildRoutine = StartCoroutine(BuildWeaponListRoutine());
    }

    private void ToggleSavedWeaponList()
    {
        showingSavedWeaponList = !showingSavedWeaponList;
        Transform toggle = editorCanvas != null ? editorCanvas.transform.Find("ShowSavedWeapons") : null;
        Text label = toggle != null ? toggle.GetComponentInChildren<Text>(true) : null;
        // The label names the mode the button switches to, not the one currently shown.
        if (label != null) label.text = showingSavedWeaponList ? "ALL WEAPONS" : "SAVED WEAPONS";
        RebuildWeaponList();
    }

    private void SelectWeaponCandidate(int index)
    {
        if (index < 0 || index >= weaponCandidates.Count) return;
        // Choosing a catalogue weapon clears any saved-record selection, so the preview shows the
        // candidate itself.
        selectedSavedWeaponRecord = null;
        selectedWeaponIndex = index;
        ShowSelectedWeapon();
    }

    /// <summary>The preview copy is inert: scripts off (the settings marker stays), bodies kinematic, colliders off.</summary>
    private void PrepareModel(GameObject model)
    {
        if (model == null) return;
        // The true argument also reaches inactive children, so objects enabled later are inert as
        // well.
        foreach (MonoBehaviour behaviour in model.GetComponentsInChildren<MonoBehaviour>(true))
            if (behaviour != null && !(behaviour is WeaponEditorSettingsMarker)) behaviour.enabled = false;
        foreach (Rigidbody body in model.GetComponentsInChildren<Rigidbody>(true)) if (body != null) body.isKinematic = true;
        foreach (Collider collider in model.GetComponentsInChildren<Collider>(true)) if (collider != null) collider.enabled = false;
    }

    private void CreateOrResizePreviewTexture()
    {
        if (previewImage == null || previewCamera == null) return;
        Rect rect = previewImage.rectTransform.rect;
        // The texture matches the image's rect with a 64 pixel floor on each side; for example, a
        // 450.4 by 30 rect gives 450 by 64.
        int width = Mathf.Max(64, Mathf.RoundToInt(rect.width));
        int height = Mathf.Max(64, Mathf.RoundToInt(rect.height));
        // Only a change of size rebuilds the texture; an equal size keeps the current one.
        if (previewTexture != null && previewTextureWidth == width && previewTextureHeight == height) return;
        if (previewTexture != null)
        {
            // The old texture is released and destroyed before replacement, so resizing does not
            // leave GPU memory behind.
            if (previewTexture.IsCreated()) previewTexture.Release();
            Destroy(previewTexture);
        }
        previewTexture = new RenderTexture(width, height, 24);
        previewTexture.name = "WeaponEditorPreviewTexture";
        previewCamera.targetTexture = previewTexture;
        previewImage.texture = previewTexture;
        previewTextureWidth = width;
        previewTextureHeight = height;
    }

    /// <summary>
    /// One picker row under the rows already added in this build. Every build scans
    /// (ScanPrefabPickerRoot) before its first row, and the scan starts the row count again.
    /// </summary>
    private void AddFieldButton(RectTransform parent, string label, UnityEngine.Events.UnityAction action, Color normalColor, Color textColor, int fontSize)
    {
        if (parent == null) return;
        // Best fit is turned off after creation so that the fixed fontSize passed in takes effect.
        Text text = CreatePickerRow(parent, "PrefabChoice_" + label, label, prefabPickerRowCount++, action, normalColor, textColor).GetComponentInChildren<Text>(true);
        if (text != null) { text.resizeTextForBestFit = false; text.fontSize = fontSize; }
    }

    /// <summary>A picker row button stacked at that row number; the parent grows to hold it.</summary>
    private RectTransform CreatePickerRow(RectTransform parent, string objectName, string label, int row, UnityEngine.Events.UnityAction action, Color normalColor, Color textColor)
    {
        CreateButton(parent, objectName, label, new Vector2(0.5f, 1f), new Vector2(0f, 28f), action, normalColor, textColor);
        // The row just made is read back as the parent's last child.
        RectTransform rowRect = (RectTransform)parent.GetChild(parent.childCount - 1);
        rowRect.anchorMin = new Vector2(0f, 1f);
        rowRect.anchorMax = new Vector2(1f, 1f);
        rowRect.pivot = new Vector2(0.5f, 1f);
        // Rows are 28 high on a 32 pitch with a 4 top margin; for example, row 0 sits at -4 and
        // row 2 at -68.
        rowRect.anchoredPosition = new Vector2(0f, -4f - row * 32f);
        // With stretched anchors, -12 leaves a 6 inset on each side.
        rowRect.sizeDelta = new Vector2(-12f, 28f);
        // The height follows the row just added, for example 104 after row 2, so rows are added in
        // ascending order.
        parent.sizeDelta = new Vector2(parent.sizeDelta.x, 8f + (row + 1) * 32f);
        return rowRect;
    }

    private int FitButtonTextSize(string label, int maxCharacters)
    {
        // A null or empty label counts as length 0 and gets the full size of 14.
        int length = string.IsNullOrEmpty(label) ? 0 : label.Length;
        if (length <= maxCharacters) return 14;
        // The size scales with the overflow and has a floor of 8. For example, 30 characters
        // against a limit of 20 gives 9, and 40 against 20 gives 8 rather than 7.
        return Mathf.Max(8, Mathf.RoundToInt(14f * maxCharacters / length));
    }

    /// <summary>The VFX bundle's other prefab folders, beside the images folder scanned first.</summary>
    private List<string> BuildPrefabPickerPaths(bool explosions)
    {
        const string bundlePrefabs = @"CSGO_VFX_-_ULTIMATE_BUNDLE_1.5.2\Prefab";
        return new List<string> { bundlePrefabs + @"\_OptimizedVFX", bundlePrefabs };
    }

    /// <summary>A loaded object by a backslash path: a root object, then a child of each part before.</summary>
    private Transform FindChildRecursive(string path)
    {
        // The path is split on backslashes. The first segment must name a loaded root object, and
        // each later segment must name a direct child of the previous match.
        if (string.IsNullOrWhiteSpace(path)) return null;
        string[] parts = path.Split('\\');
        Transform current = null;
        // FindObjectsOfTypeAll also returns inactive objects; the first root with a matching name
        // wins.
        foreach (GameObject go in Resources.FindObjectsOfTypeAll<GameObject>())
            if (go != null && go.transform.parent == null && go.name == parts[0]) { current = go.transform; break; }
        for (int i = 1; i < parts.Length && current != null; i++)
        {
            Transform next = null;
            for (int c = 0; c < current.childCount && next == null; c++) if (current.GetChild(c).name == parts[i]) next = current.GetChild(c);
            current = next;
        }
        return current;
    }

    private IEnumerator ScanPrefabPickerRoot(Transform root, bool showExplosionPrefabs, string query, bool rootIntendedForExplosion, HashSet<string> seen)
    {
        // The row count restarts here, before this build adds its first row.
        prefabPickerRowCount = 0;
        int walked = 0;
        foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
        {
            // The 1000 cap counts candidates already gathered from earlier roots, since the list
            // is not cleared here.
            if (prefabPickerCandidates.Count >= 1000) yield break;
            GameObject candidate = t.gameObject;
            bool skill = IsSkillPrefab(candidate);
            // Explosion mode takes skill prefabs, plus objects with an "Explosion" component, but
            // only under roots meant for explosions. The other mode takes non-skill objects that
            // have a visual effect.
            bool counts = showExplosionPrefabs
                ? skill || (rootIntendedForExplosion && GetComponentByTypeName(candidate, "Explosion") != null)
                : !skill && HasVisualEffect(candidate);
            // The shared seen set holds hierarchy paths, so an object reached through two roots is
            // added once.
            if (counts && MatchesPrefabPickerQuery(candidate, query) && seen.Add(BuildStableTransformPath(t))) prefabPickerCandidates.Add(candidate);
            // Yields every 50 transforms so a large root is spread over frames.
            if (++walked % 50 == 0) yield return null;
        }
    }

    private bool MatchesPrefabPickerQuery(GameObject prefab, string query)
    {
        // A blank query matches everything. Otherwise the trimmed query is a case-insensitive
        // substring of the name, and a null prefab never matches.
        return string.IsNullOrWhiteSpace(query) || (prefab != null && prefab.name.IndexOf(query.Trim(), StringComparison.OrdinalIgnoreCase) >= 0);
    }

    private string BuildStableTransformPath(Transform t)
    {
        // The hierarchy path is slash-joined from the root, for example "Root/Child/Leaf"; null
        // gives an empty string.
        return GetModelPartHierarchyPath(t != null ? t.gameObject : null);
    }

    // Nothing records a picker state to restore.
    private bool ShouldRestorePickerPrefab(string path, Transform t)
    {
        return false;
    }

    private IEnumerator BuildModelPartPickerRowsIncremental(int buildVersion)
    {
        if (modelPartPickerContent == null || modelPartPickerContentRect == null) { modelPartPickerRowsRoutine = null; yield break; }
        // Destroy takes effect at the end of the frame, so old rows still count as children now.
        // New rows are appended after them, so the last-child lookup in CreatePickerRow still
        // finds each new row.
        for (int i = modelPartPickerContent.childCount - 1; i >= 0; i--) Destroy(modelPartPickerContent.GetChild(i).gameObject);
        modelPartPickerContentRect.sizeDelta = new Vector2(modelPartPickerContentRect.sizeDelta.x, 0f);

        string query = modelPartPickerSearchInput != null ? modelPartPickerSearchInput.text : string.Empty;
        List<GameObject> matches = new List<GameObject>();
        foreach (GameObject candidate in modelPartCandidates)
        {
            string terms;
            // A candidate with no cached search terms never matches, even with an empty query.
            if (candidate != null && modelPartCandidateSearchTerms.TryGetValue(candidate.GetInstanceID(), out terms) && ModelPartSearchMatches(terms, query)) matches.Add(candidate);
        }

        // Rows are capped at MaxVisibleModelPartRows, while the count label still reports every
        // match.
        int shown = Math.Min(matches.Count, MaxVisibleModelPartRows);
        for (int row = 0; row < shown; row++)
        {
            GameObject candidate = matches[row];
            string label;
            if (!modelPartCandidateLabels.TryGetValue(candidate.GetInstanceID(), out label)) label = GetModelPartDisplayName(candidate);
            // candidate is declared inside the loop, so each row's listener attaches its own part.
            CreatePickerRow(modelPartPickerContentRect, "ModelPartChoice_" + row, label, row, delegate { AttachModelPart(candidate); }, default(Color), default(Color));
            if ((row + 1) % 40 == 0)
            {
                yield return null;
                // After each 40-row pause, the build stops if a newer build has started or the
                // picker has closed.
                if (buildVersion != modelPartPickerBuildVersion || modelPartPickerBackdrop == null) yield break;
            }
        }

        // The label is only written by a build that runs to the end.
        if (modelPartPickerCountLabel != null) modelPartPickerCountLabel.text = shown == 0 ? "No mesh parts match" : "Showing " + shown + " of " + matches.Count + " mesh parts";
        modelPartPickerRowsRoutine = null;
    }
}
