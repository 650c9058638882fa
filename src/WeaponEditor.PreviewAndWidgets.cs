/*
 * Builds the weapon preview and the editor's uGUI widgets, and updates them when the selection
 * changes. ShowSelectedWeapon clones the chosen entry of weaponCandidates under the preview stage
 * and applies its saved settings or an in-memory draft to the clone. It then scales the clone to a
 * fixed size from its renderer bounds and fills the grip inputs, gizmo, explorer, label, status
 * line and list highlight. Saved records are matched to live objects through the reflected content
 * database first, then by name across weaponCandidates. The Create* helpers build panels, labels,
 * input fields and buttons in code and share one lazily generated rounded-corner sprite, while
 * LoadSavedPresets reads presets from disk and passes each through NormalizeSettings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public partial class WeaponEditor : BaseUnityPlugin
{
    /// <summary>
    /// Returns the index in weaponCandidates of the first candidate whose name, or whose weapon
    /// root's name, equals record.displayName ignoring case, or -1 when nothing matches or the
    /// record is null. With duplicate names, the earliest candidate wins.
    /// </summary>
    private int FindSavedWeaponCandidateIndex(SavedWeaponRecord record)
    {
        if (record == null) return -1;

        for (int i = 0; i < weaponCandidates.Count; i++)
        {
            GameObject candidate = weaponCandidates[i];
            if (candidate == null) continue;

            if (string.Equals(candidate.name, record.displayName, StringComparison.OrdinalIgnoreCase)) return i;

            // When FindWeaponRoot yields nothing, the candidate itself stands in as the root, so
            // the name tests below never see a null object.
            GameObject root = FindWeaponRoot(candidate);
            if (root == null) root = candidate;
            if (string.Equals(root.name, record.displayName, StringComparison.OrdinalIgnoreCase)) return i;
            WeaponEditorSettingsMarker marker = root.GetComponent<WeaponEditorSettingsMarker>();
            if (marker != null && string.Equals(marker.sourceName, record.sourceName, StringComparison.OrdinalIgnoreCase) && string.Equals(root.name, record.displayName, StringComparison.OrdinalIgnoreCase)) return i;
        }
        return -1;
    }

    /// <summary>
    /// Resolves a saved record to a GameObject in two stages: a lookup in the content database's
    /// m_weapons dictionary, keyed by a DatabaseID built from the record's modId and id, then a
    /// name search over weaponCandidates.
    /// </summary>
    private GameObject FindRegisteredSavedWeaponObject(SavedWeaponRecord record)
    {
        if (record == null) return null;
        try
        {
            // Everything in this block is reached through reflection. Any failure (missing type,
            // missing constructor, a key type the dictionary rejects) is logged at debug level and
            // falls through to the name search instead of aborting.
            object contentDatabase = GetLandfallContentDatabase();
            Type databaseIdType = FindType("DatabaseID");
            FieldInfo weaponField = contentDatabase != null ? FindFieldInHierarchy(contentDatabase.GetType(), "m_weapons") : null;
            System.Collections.IDictionary weapons = weaponField != null ? weaponField.GetValue(contentDatabase) as System.Collections.IDictionary : null;
            if (weapons != null && databaseIdType != null)
            {
                // Activator.CreateInstance picks a DatabaseID constructor that accepts (modId,
                // id), so the dictionary lookup depends on DatabaseID's equality matching that
                // pair.
                object key = Activator.CreateInstance(databaseIdType, new object[] { record.modId, record.id });
                if (weapons.Contains(key))
                {
                    GameObject materialized = weapons[key] as GameObject;
                    // A registered object is only accepted when its name also equals the record's
                    // displayName. A different object stored under the same id falls back to the
                    // candidate search.
                    if (materialized != null && string.Equals(materialized.name, record.displayName, StringComparison.OrdinalIgnoreCase)) return materialized;
                }
            }
        }
        catch (Exception ex)
        {
            Logger.LogDebug("Could not resolve saved weapon object for test: " + ex.Message);
        }

        int index = FindSavedWeaponCandidateIndex(record);
        return index >= 0 && index < weaponCandidates.Count ? weaponCandidates[index] : null;
    }

    /// <summary>
    /// Recolours each button in weaponListButtons to mark the current selection. Button i
    /// corresponds to slot i of whichever visible list is active: saved-record keys in saved mode,
    /// candidate indices otherwise.
    /// </summary>
    private void UpdateWeaponListSelection()
    {
        for (int i = 0; i < weaponListButtons.Count; i++)
        {
            Button button = weaponListButtons[i];
            if (button == null) continue;

            bool isSelected;
            if (showingSavedWeaponList)
            {
                // An empty key means no record is selected, and it is also checked below so that
                // an empty visible key can never count as a match.
                string selectedKey = selectedSavedWeaponRecord != null ? GetSavedRecordKey(selectedSavedWeaponRecord) : string.Empty;
                isSelected = i < visibleSavedWeaponKeys.Count && !string.IsNullOrEmpty(selectedKey) && string.Equals(visibleSavedWeaponKeys[i], selectedKey, StringComparison.Ordinal);
            }
            else
            {
                // Buttons past the end of the visible index list get -1 rather than indexing out
                // of range.
                int candidateIndex = i < visibleWeaponCandidateIndices.Count ? visibleWeaponCandidateIndices[i] : -1;
                isSelected = candidateIndex == selectedWeaponIndex;
            }
            Image image = button.GetComponent<Image>();
            if (image != null) image.color = isSelected ? new Color(0.045f, 0.145f, 0.225f, 1f) : new Color(0.047f, 0.057f, 0.073f, 1f);

            // The ColorBlock must be copied, edited and assigned back because it is a struct, and
            // the Image tint is set as well so the colour shows at once, before any state
            // transition.
            ColorBlock colors = button.colors;
            colors.normalColor = isSelected ? new Color(0.045f, 0.145f, 0.225f, 1f) : new Color(0.047f, 0.057f, 0.073f, 1f);
            colors.highlightedColor = isSelected ? new Color(0.065f, 0.175f, 0.255f, 1f) : new Color(0.075f, 0.088f, 0.110f, 1f);
            colors.pressedColor = new Color(0.055f, 0.120f, 0.180f, 1f);
            colors.selectedColor = new Color(0.045f, 0.145f, 0.225f, 1f);
            button.colors = colors;
        }
    }

    /// <summary>
    /// Rebuilds the preview for selectedWeaponIndex. It destroys the old clone, instantiates a
    /// fresh one, applies settings (from a draft when one exists), fits it to the view, restores
    /// the root offset and rotation, then refreshes every widget that depends on the selection. On
    /// any exception the clone is destroyed and the status shows an error.
    /// </summary>
    private void ShowSelectedWeapon()
    {
        if (selectedWeaponIndex < 0 || selectedWeaponIndex >= weaponCandidates.Count)
        {
            UpdateStatus("Status: No weapon selected");
            return;
        }

        GameObject source = weaponCandidates[selectedWeaponIndex];
        if (source == null)
        {
            UpdateStatus("Status: Weapon asset is missing");
            return;
        }

        // The previous clone and its gizmo are torn down before anything else, so the part and
        // transform selections never point into a destroyed hierarchy.
        if (previewModel != null)
        {
            Destroy(previewModel);
            previewModel = null;
        }

        selectedModelPartTransform = null;
        DestroyModelPartGizmo();

        try
        {
            // The stage is reset to the origin with no rotation before instantiating, so the
            // world-space renderer bounds gathered below line up with the stage's own axes.
            // previewYaw and previewPitch are zeroed so a later UpdatePreviewTransform does not
            // rotate the new model.
            previewStage.transform.position = Vector3.zero;
            previewYaw = 0f;
            previewPitch = 0f;
            previewDragging = false;
            previewStage.transform.rotation = Quaternion.identity;
            previewStage.transform.localScale = Vector3.one;

            // Passing false for worldPositionStays parents the clone under the stage using the
            // source's local transform, which is then reset to identity.
            previewModel = Instantiate(source, previewStage.transform, false);
            previewModel.name = "WeaponEditorPreviewModel_" + source.name;
            previewModel.transform.localPosition = Vector3.zero;
            previewModel.transform.localRotation = Quaternion.identity;
            previewModel.transform.localScale = Vector3.one;
            WeaponEditorSettingsMarker previewMarker = previewModel.GetComponent<WeaponEditorSettingsMarker>();
            // The clone's marker records a base scale of one, so any scale derived from that
            // marker is measured against the freshly reset clone.
            if (previewMarker != null) { previewMarker.baseScale = Vector3.one; previewMarker.hasBaseScale = true; }
            PrepareModel(previewModel);
            SetLayerRecursively(previewModel, PreviewLayer);
            selectedModelPartTransform = null;
            selectedTransformTarget = previewModel.transform;
            previewRootPositionOffset = Vector3.zero;
            WeaponDraftRecord draftForSelection = null;
            // Settings are read from the source asset by default. A draft stored under the
            // source's draft key replaces them, and is normalised because it may have been edited
            // since it was stored.
            string draftKey = GetWeaponDraftKey(source);
            WeaponSettings selectedSettings = ReadSettingsFromObject(source);
            if (!string.IsNullOrEmpty(draftKey) && weaponDrafts.TryGetValue(draftKey, out draftForSelection) && draftForSelection != null && draftForSelection.settings != null)
            {
                // This assigns the draft's own WeaponSettings object, not a copy, which is why
                // weaponScale is restored after the temporary change below.
                selectedSettings = draftForSelection.settings;
                NormalizeSettings(selectedSettings);
                Logger.LogInfo("[Draft] Restored saved editor draft for " + source.name + ".");
            }
            PopulateSettingsInputs(selectedSettings);
            // The user scale is taken out and weaponScale is set to 1 only while
            // ApplySettingsToObject runs, so that call does not scale the clone. The value is put
            // back and handed to ApplyPreviewScale. For example, a stored scale of 1.5 stays 1.5
            // in the settings object afterwards.
            float selectedUserScale = ClampUserScale(selectedSettings.weaponScale);
            selectedSettings.weaponScale = 1f;
            ApplySettingsToObject(previewModel, selectedSettings, true);
            selectedSettings.weaponScale = selectedUserScale;

            Renderer[] renderers = previewModel.GetComponentsInChildren<Renderer>(true);
            // A model with no Renderer anywhere (inactive ones included) cannot be sized or seen,
            // so the clone is destroyed and the selection label resets to None.
            if (renderers.Length == 0)
            {
                Destroy(previewModel);
                previewModel = null;
                UpdateSelectedModelLabel("None");
                UpdateStatus("Status: Selected model has no renderer");
                return;
            }

            // The first non-null renderer seeds the bounds and the rest are merged with
            // Encapsulate. Seeding from the placeholder Bounds would wrongly include the origin.
            bool hasBounds = false;
            Bounds bounds = new Bounds(Vector3.zero, Vector3.one);
            foreach (Renderer renderer in renderers)
            {
                if (renderer == null) continue;

                if (!hasBounds)
                {
                    bounds = renderer.bounds;
                    hasBounds = true;
                }
                else
                {
                    bounds.Encapsulate(renderer.bounds);
                }
            }

            // The fit scale maps the largest bounds axis to 2.2 units. A 4.4-unit model gets 0.5
            // and a 1.1-unit model gets 2. Anything with a largest axis of 0.001 or less keeps a
            // scale of 1 to avoid dividing by near zero.
            float maxSize = Mathf.Max(bounds.size.x, bounds.size.y, bounds.size.z);
            float fitScale = maxSize > 0.001f ? 2.2f / maxSize : 1f;

            previewFitScale = fitScale;
            previewFitCenter = bounds.center;
            ApplyPreviewScale(selectedUserScale);
            // A root offset and rotation stored in the settings are used only when there is no
            // draft. When a draft exists, only its own root transform, checked next, is applied.
            if (draftForSelection == null && selectedSettings.hasRootTransform)
            {
                previewRootPositionOffset = selectedSettings.rootPositionOffset;
                ApplyPreviewScale(selectedUserScale);
                previewModel.transform.localEulerAngles = selectedSettings.rootEulerAngles;
            }
            // Restoring a draft's root transform also restores its per-axis local scale, after
            // checking each axis with IsValidScale and clamping it with ClampUserScale.
            if (draftForSelection != null && draftForSelection.hasRootTransform)
            {
                previewRootPositionOffset = draftForSelection.rootPositionOffset;
                ApplyPreviewScale(selectedUserScale);
                Vector3 cachedRootScale = draftForSelection.rootLocalScale;
                if (IsValidScale(cachedRootScale.x) && IsValidScale(cachedRootScale.y) && IsValidScale(cachedRootScale.z))
                {
                    cachedRootScale = new Vector3(ClampUserScale(cachedRootScale.x), ClampUserScale(cachedRootScale.y), ClampUserScale(cachedRootScale.z));
                    previewModel.transform.localScale = cachedRootScale;
                }
                // The position is recomputed with the restored scale so the bounds centre sits at
                // the stage origin plus the offset. For example, a centre of (0, 1, 0), a scale of
                // 0.5 and an offset of (0, 0.2, 0) give a local position of (0, -0.3, 0).
                previewModel.transform.localPosition = -Vector3.Scale(previewFitCenter, previewModel.transform.localScale) + previewRootPositionOffset;
                previewModel.transform.localEulerAngles = draftForSelection.rootEulerAngles;
            }
            // SetTextWithoutNotify fills the grip fields without firing their change handlers, so
            // showing values does not write them back into the model. The "0.####" format with the
            // invariant culture keeps at most four decimals and a dot separator, for example
            // 0.12345 becomes "0.1235".
            if (gripPositionXInput != null) gripPositionXInput.SetTextWithoutNotify(previewRootPositionOffset.x.ToString("0.####", CultureInfo.InvariantCulture));
            if (gripPositionYInput != null) gripPositionYInput.SetTextWithoutNotify(previewRootPositionOffset.y.ToString("0.####", CultureInfo.InvariantCulture));
            if (gripPositionZInput != null) gripPositionZInput.SetTextWithoutNotify(previewRootPositionOffset.z.ToString("0.####", CultureInfo.InvariantCulture));
            if (gripRotationXInput != null) gripRotationXInput.SetTextWithoutNotify(previewModel.transform.localEulerAngles.x.ToString("0.####", CultureInfo.InvariantCulture));
            if (gripRotationYInput != null) gripRotationYInput.SetTextWithoutNotify(previewModel.transform.localEulerAngles.y.ToString("0.####", CultureInfo.InvariantCulture));
            if (gripRotationZInput != null) gripRotationZInput.SetTextWithoutNotify(previewModel.transform.localEulerAngles.z.ToString("0.####", CultureInfo.InvariantCulture));
            selectedModelPartTransform = null;
            // This scans only the clone's direct children for the __WeaponEditorPart__ prefix.
            // When several match, the last one wins, and that part becomes the transform target
            // instead of the root.
            for (int childIndex = 0; childIndex < previewModel.transform.childCount; childIndex++)
            {
                Transform candidate = previewModel.transform.GetChild(childIndex);
                if (candidate != null && candidate.name.StartsWith("__WeaponEditorPart__", StringComparison.Ordinal))
                    selectedModelPartTransform = candidate;
            }

            UpdatePreviewTransform();
            if (selectedModelPartTransform != null)
                selectedTransformTarget = selectedModelPartTransform;
            else
                selectedTransformTarget = previewModel.transform;
            RebuildModelPartGizmo();
            RefreshTransformExplorer();

            UpdateSelectedModelLabel(GetWeaponDisplayName(source));
            // The counter is 1-based, for example index 2 of 10 candidates shows "Active (3/10)".
            // Because it contains "active", UpdateStatus colours it green.
            UpdateStatus("Active (" + (selectedWeaponIndex + 1) + "/" + weaponCandidates.Count + ")");
            UpdateWeaponListSelection();
        }
        catch (Exception ex)
        {
            Logger.LogError("Preview error: " + ex);

            if (previewModel != null) Destroy(previewModel);
            previewModel = null;
            UpdateSelectedModelLabel("None");
            UpdateStatus("Status: Preview error");
        }

    }
    /// <summary>
    /// Applies the drag angles to the stage: pitch about X and yaw about Y, with roll always zero.
    /// Position and scale are pinned so only orbit rotation comes from here.
    /// </summary>
    void UpdatePreviewTransform()
    {
        if (previewStage == null) return;

        previewStage.transform.localPosition = Vector3.zero;
        previewStage.transform.localRotation = Quaternion.Euler(previewPitch, previewYaw, 0f);
        previewStage.transform.localScale = Vector3.one;
    }
    /// <summary>
    /// The index is displayed 1-based, and "-" is shown when nothing is selected
    /// (selectedWeaponIndex below zero). The list highlight is refreshed in every case, even
    /// without a label object.
    /// </summary>
    private void UpdateSelectedModelLabel(string modelName)
    {
        if (selectedModelText != null)
        {
            string index = selectedWeaponIndex >= 0 ? (selectedWeaponIndex + 1).ToString() : "-";
            selectedModelText.text = "Name: " + modelName + "\nIndex: " + index + "\nType: Weapon Asset";
        }

        UpdateWeaponListSelection();
    }

    /// <summary>
    /// Shows a message and colours it by keyword, case-insensitively, with the first matching group
    /// winning. "Failed to save" is red even though it contains "saved", "Waiting for load" is
    /// amber, and "Active (1/5)" is green. Text with no listed keyword, such as "Status: No weapon
    /// selected", gets the neutral grey-blue. The message is always logged, even when there is no
    /// status text.
    /// </summary>
    private void UpdateStatus(string message)
    {
        if (statusText != null)
        {
            statusText.text = message ?? string.Empty;
            string lower = (message ?? string.Empty).ToLowerInvariant();
            if (lower.Contains("failed") || lower.Contains("error") || lower.Contains("could not") || lower.Contains("unavailable") || lower.Contains("missing") || lower.Contains("not found")) statusText.color = new Color(1f, 0.39f, 0.38f, 1f);
            else if (lower.Contains("pending") || lower.Contains("waiting") || lower.Contains("not ready")) statusText.color = new Color(1f, 0.72f, 0.32f, 1f);
            else if (lower.Contains("saved") || lower.Contains("loaded") || lower.Contains("active") || lower.Contains("applied") || lower.Contains("registered") || lower.Contains("reset")) statusText.color = new Color(0.42f, 0.84f, 0.58f, 1f);
            else statusText.color = new Color(0.76f, 0.81f, 0.880f, 1f);
        }

        Logger.LogInfo("[WeaponEditor] " + message);
    }

    /// <summary>
    /// Decides by object name whether CreatePanel rounds an image's corners. Full-screen
    /// backgrounds, anything ending in "Backdrop" and colour swatches stay square, for example
    /// "ShopBackdrop" gives false and "SavePanel" gives true. Null or empty names also give false.
    /// </summary>
    private bool ShouldUseRoundedCorners(string objectName)
    {
        if (string.IsNullOrEmpty(objectName)) return false;
        if (objectName == "LeftPanelBG" || objectName == "EditorCanvasBackground" || objectName == "PreviewBackground" || objectName.EndsWith("Backdrop", StringComparison.Ordinal)) return false;
        if (objectName.StartsWith("EffectPaletteColor_", StringComparison.Ordinal) || objectName.StartsWith("MaterialChoice_Palette_", StringComparison.Ordinal) || objectName == "PaletteSwatch") return false;
        return true;
    }

    /// <summary>
    /// Swaps the image to the shared rounded sprite in sliced mode, so the sprite's borders keep
    /// the corners from stretching at any size. If the sprite cannot be made, the image is left as
    /// it is.
    /// </summary>
    private static void ApplyRoundedCorners(Image image)
    {
        if (image == null) return;
        Sprite sprite = GetRoundedCornerSprite();
        if (sprite == null) return;
        image.sprite = sprite;
        image.type = Image.Type.Sliced;
        image.pixelsPerUnitMultiplier = 1f;
    }

    /// <summary>
    /// Lazily builds one 64x64 white texture whose alpha traces a rounded rectangle with a 13-pixel
    /// corner radius, caches it in the static uiRoundedCornerSprite, and returns the cached sprite
    /// on later calls.
    /// </summary>
    private static Sprite GetRoundedCornerSprite()
    {
        if (uiRoundedCornerSprite != null) return uiRoundedCornerSprite;

        const int size = 64;
        const float radius = 13f;
        Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
        texture.name = "WeaponEditorRoundedUICornerTexture";
        texture.wrapMode = TextureWrapMode.Clamp;
        texture.filterMode = FilterMode.Bilinear;

        Color[] pixels = new Color[size * size];
        float center = size / 2f;
        for (int x = 0; x < size; x++)
        {
            for (int y = 0; y < size; y++)
            {
                // Each pixel's signed distance to a rounded box uses pixel centres. At corner
                // pixel (0,0), dx = dy = |0.5 - 32| - 19 = 12.5, giving sqrt(312.5) - 13 ≈ 4.68
                // and alpha 0. At the centre, the distance is -31.5, giving alpha 1. Pixels within
                // half a pixel of the edge get partial alpha for antialiasing.
                float dx = Mathf.Abs((x + 0.5f) - center) - (center - radius);
                float dy = Mathf.Abs((y + 0.5f) - center) - (center - radius);
                float ox = Mathf.Max(dx, 0f);
                float oy = Mathf.Max(dy, 0f);
                float signed = Mathf.Sqrt(ox * ox + oy * oy) + Mathf.Min(Mathf.Max(dx, dy), 0f) - radius;
                float alpha = Mathf.Clamp01(0.5f - signed);
                // The shape is symmetric in x and y, so the x * size + y ordering produces the
                // same image as row-major order.
                pixels[x * size + y] = new Color(1f, 1f, 1f, alpha);
            }
        }
        texture.SetPixels(pixels);
        texture.Apply(false, false);
        // The 13-pixel border on every side is the nine-slice inset, which keeps each corner arc
        // unscaled when the image is stretched.
        uiRoundedCornerSprite = Sprite.Create(texture, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, new Vector4(radius, radius, radius, radius));
        uiRoundedCornerSprite.name = "WeaponEditorRoundedUISprite";
        return uiRoundedCornerSprite;
    }

    /// <summary>
    /// Creates a child UI panel with a RectTransform and a tinted Image that blocks raycasts,
    /// rounding its corners unless ShouldUseRoundedCorners rejects the name.
    /// </summary>
    private GameObject CreatePanel(Transform parent, string objectName, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, Vector2 size, Color color)
    {
        GameObject go = new GameObject(objectName);
        go.transform.SetParent(parent, false);

        RectTransform rect = go.AddComponent<RectTransform>();
        rect.anchorMin = anchorMin;
        rect.anchorMax = anchorMax;
        rect.anchoredPosition = position;
        rect.sizeDelta = size;

        Image image = go.AddComponent<Image>();
        image.color = color;
        image.raycastTarget = true;
        if (ShouldUseRoundedCorners(objectName)) ApplyRoundedCorners(image);

        return go;
    }

    /// <summary>
    /// Creates a Text label with the built-in Arial font. raycastTarget is off so clicks pass
    /// through to the panel or button behind it. Text wraps horizontally and may spill out
    /// vertically.
    /// </summary>
    private Text CreateLabel(Transform parent, string objectName, string value, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, Vector2 size, int fontSize, Color color, TextAnchor alignment = TextAnchor.MiddleCenter)
    {
        GameObject go = new GameObject(objectName);
        go.transform.SetParent(parent, false);

        RectTransform rect = go.AddComponent<RectTransform>();
        rect.anchorMin = anchorMin;
        rect.anchorMax = anchorMax;
        rect.anchoredPosition = position;
        rect.sizeDelta = size;

        Text text = go.AddComponent<Text>();
        text.text = value;
        text.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
        text.fontSize = fontSize;
        text.color = color;
        text.alignment = alignment;
        text.horizontalOverflow = HorizontalWrapMode.Wrap;
        text.verticalOverflow = VerticalWrapMode.Overflow;
        text.raycastTarget = false;

        return text;
    }

    /// <summary>
    /// Builds a single-line InputField, capped at 48 characters, on a rounded white image with
    /// child Text and Placeholder objects stretched to fill it.
    /// </summary>
    private InputField CreateInputField(Transform parent, string objectName, string placeholderText, Vector2 anchor, Vector2 size)
    {
        GameObject go = new GameObject(objectName);
        go.transform.SetParent(parent, false);

        RectTransform rect = go.AddComponent<RectTransform>();
        rect.anchorMin = anchor;
        rect.anchorMax = anchor;
        rect.anchoredPosition = Vector2.zero;
        rect.sizeDelta = size;

        Image image = go.AddComponent<Image>();
        image.color = new Color(1f, 1f, 1f, 1f);
        ApplyRoundedCorners(image);

        InputField input = go.AddComponent<InputField>();
        input.targetGraphic = image;
        input.lineType = InputField.LineType.SingleLine;
        input.characterLimit = 48;

        GameObject textGo = new GameObject("Text");
        textGo.transform.SetParent(go.transform, false);

        RectTransform textRect = textGo.AddComponent<RectTransform>();
        textRect.anchorMin = Vector2.zero;
        textRect.anchorMax = Vector2.one;
        // Transform and scale value fields are recognised by name prefix or exact name. They get
        // tighter 3/2 px padding, centred 10/9 pt text and a centred placeholder. Other fields use
        // 10/3 px padding and left-aligned 14 pt text.
        bool compactTransformField = objectName.StartsWith("TransformPosition", StringComparison.Ordinal) || objectName.StartsWith("TransformRotation", StringComparison.Ordinal) || objectName.StartsWith("TransformScale", StringComparison.Ordinal) || objectName == "WeaponScaleValue" || objectName == "EffectScaleValue";
        textRect.offsetMin = compactTransformField ? new Vector2(3f, 2f) : new Vector2(10f, 3f);
        textRect.offsetMax = compactTransformField ? new Vector2(-3f, -2f) : new Vector2(-10f, -3f);

        Text text = textGo.AddComponent<Text>();
        text.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
        text.fontSize = compactTransformField ? 10 : 14;
        text.color = Color.white;
        text.alignment = compactTransformField ? TextAnchor.MiddleCenter : TextAnchor.MiddleLeft;
        text.horizontalOverflow = HorizontalWrapMode.Overflow;
        text.verticalOverflow = VerticalWrapMode.Overflow;
        // Rich text is off so typed characters such as angle brackets show as entered instead of
        // being read as markup.
        text.supportRichText = false;
        input.textComponent = text;

        GameObject placeholderGo = new GameObject("Placeholder");
        placeholderGo.transform.SetParent(go.transform, false);

        RectTransform placeholderRect = placeholderGo.AddComponent<RectTransform>();
        placeholderRect.anchorMin = Vector2.zero;
        placeholderRect.anchorMax = Vector2.one;
        placeholderRect.offsetMin = compactTransformField ? new Vector2(3f, 2f) : new Vector2(10f, 3f);
        placeholderRect.offsetMax = compactTransformField ? new Vector2(-3f, -2f) : new Vector2(-10f, -3f);

        Text placeholder = placeholderGo.AddComponent<Text>();
        placeholder.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
        placeholder.fontSize = compactTransformField ? 9 : 14;
        placeholder.fontStyle = FontStyle.Italic;
        placeholder.color = Color.white;
        placeholder.alignment = compactTransformField ? TextAnchor.MiddleCenter : TextAnchor.MiddleLeft;
        placeholder.text = placeholderText;
        placeholder.raycastTarget = false;

        input.placeholder = placeholder;
        input.text = string.Empty;

        return input;
    }

    /// <summary>
    /// Creates a rounded button that runs the given action on click, with fixed highlight, press
    /// and select colours. Only the normal colour and the label colour can be chosen.
    /// </summary>
    private void CreateButton(Transform parent, string objectName, string label, Vector2 anchor, Vector2 size, UnityEngine.Events.UnityAction action, Color normalColor = default(Color), Color textColor = default(Color))
    {
        // default(Color) is fully transparent black, so passing exactly that value, including by
        // omitting the argument, gets the dark default fill or light default text instead. A
        // transparent black button cannot be requested.
        if (normalColor == default(Color)) normalColor = new Color(0.055f, 0.065f, 0.082f, 1f);
        if (textColor == default(Color)) textColor = new Color(0.9f, 0.93f, 0.97f, 1f);
        GameObject go = new GameObject(objectName);
        go.transform.SetParent(parent, false);

        RectTransform rect = go.AddComponent<RectTransform>();
        rect.anchorMin = anchor;
        rect.anchorMax = anchor;
        rect.anchoredPosition = Vector2.zero;
        rect.sizeDelta = size;

        Image image = go.AddComponent<Image>();
        image.color = normalColor;
        ApplyRoundedCorners(image);

        Button button = go.AddComponent<Button>();
        button.targetGraphic = image;
        button.onClick.AddListener(action);

        ColorBlock colors = button.colors;
        colors.normalColor = normalColor;
        colors.highlightedColor = new Color(0.105f, 0.130f, 0.165f, 1f);
        colors.pressedColor = new Color(0.075f, 0.200f, 0.300f, 1f);
        colors.selectedColor = new Color(0.075f, 0.190f, 0.285f, 1f);
        button.colors = colors;

        // The label fills the button. Best fit shrinks it from 14 down to 8 points to fit long
        // captions, and anything taller than the button is cut off.
        Text labelText = CreateLabel(go.transform, "Label", label, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, 14, textColor, TextAnchor.MiddleCenter);
        if (labelText != null)
        {
            labelText.resizeTextForBestFit = true;
            labelText.resizeTextMinSize = 8;
            labelText.resizeTextMaxSize = 14;
            labelText.horizontalOverflow = HorizontalWrapMode.Overflow;
            labelText.verticalOverflow = VerticalWrapMode.Truncate;
        }
    }

    /// <summary>
    /// Rebuilds settingsPresets from SavedPresetsPath. The list is cleared first, so a missing or
    /// unreadable file leaves it empty.
    /// </summary>
    private void LoadSavedPresets()
    {
        settingsPresets.Clear();
        try
        {
            if (!File.Exists(SavedPresetsPath)) return;
            foreach (string line in File.ReadAllLines(SavedPresetsPath))
            {
                // Each line must be exactly two tab-separated Base64 fields: the UTF-8 preset name
                // and the UTF-8 JSON of a WeaponSettings. Blank lines and lines starting with "#"
                // are skipped.
                if (string.IsNullOrWhiteSpace(line) || line.StartsWith("#")) continue;
                string[] fields = line.Split('\t');
                if (fields.Length != 2) continue;
                // Each line is parsed in its own try block, so bad Base64 or JSON skips only that
                // preset. Blank names and null settings are also dropped, and duplicate names are
                // all kept.
                try
                {
                    string presetName = Encoding.UTF8.GetString(Convert.FromBase64String(fields[0]));
                    string json = Encoding.UTF8.GetString(Convert.FromBase64String(fields[1]));
                    WeaponSettings settings = JsonUtility.FromJson<WeaponSettings>(json);
                    if (string.IsNullOrWhiteSpace(presetName) || settings == null) continue;
                    NormalizeSettings(settings);
                    settingsPresets.Add(new WeaponSettingsPreset { name = presetName, settings = settings });
                }
                catch (Exception itemError) { Logger.LogWarning("Skipping invalid WeaponEditor preset: " + itemError.Message); }
            }
            Logger.LogInfo("Loaded WeaponEditor settings presets: " + settingsPresets.Count);
        }
        catch (Exception error) { Logger.LogWarning("Could not load WeaponEditor presets: " + error.Message); }
    }

    /// <summary>
    /// Repairs a WeaponSettings in place so later code can rely on it: null strings and lists are
    /// replaced, numbers are brought into range and part colours are tidied. A null argument is
    /// ignored.
    /// </summary>
    private void NormalizeSettings(WeaponSettings settings)
    {
        if (settings == null) return;
        if (settings.colorHex == null) settings.colorHex = "FFFFFF";
        if (settings.partColors == null) settings.partColors = new List<WeaponEditorPartColor>();
        if (settings.modelParts == null) settings.modelParts = new List<WeaponEditorModelPart>();
        if (settings.partVisibilities == null) settings.partVisibilities = new List<WeaponEditorPartVisibility>();
        if (settings.replacementEffectName == null) settings.replacementEffectName = string.Empty;
        if (settings.replacementExplosionName == null) settings.replacementExplosionName = string.Empty;
        if (settings.originalProjectileName == null) settings.originalProjectileName = string.Empty;
        if (settings.replacementProjectileName == null) settings.replacementProjectileName = string.Empty;
        if (settings.projectileColorHex == null) settings.projectileColorHex = "FFFFFF";
        // A NaN or infinite range becomes 0, and the result is clamped to 0..100000. For example,
        // 250000 becomes 100000 and -5 becomes 0.
        settings.projectileRange = Mathf.Clamp(!float.IsNaN(settings.projectileRange) && !float.IsInfinity(settings.projectileRange) ? settings.projectileRange : 0f, 0f, 100000f);
        settings.projectileColorHex = NormalizeHexColor(settings.projectileColorHex);
        settings.projectileColorBrightness = NormalizeColorBrightness(settings.projectileColorBrightness);
        if (settings.effectColorHex == null) settings.effectColorHex = "FFFFFF";
        settings.effectColorBrightness = NormalizeColorBrightness(settings.effectColorBrightness);
        // Scales that fail IsValidScale are reset to 1 before clamping, so the clamp always starts
        // from a usable value.
        if (!IsValidScale(settings.weaponScale)) settings.weaponScale = 1f;
        if (!IsValidScale(settings.effectScale)) settings.effectScale = 1f;
        settings.weaponScale = ClampUserScale(settings.weaponScale);
        settings.effectScale = ClampUserScale(settings.effectScale);
        if (!IsFiniteVector3(settings.rootPositionOffset)) settings.rootPositionOffset = Vector3.zero;
        if (!IsFiniteVector3(settings.rootEulerAngles)) settings.rootEulerAngles = Vector3.zero;
        // schemaVersion is overwritten with 15 on every normalisation, whatever value was read.
        settings.schemaVersion = 15;
        // The loop walks backwards so RemoveAt on a null entry does not shift an unvisited item
        // into the current index. Entries that remain get an empty colorProperty instead of null,
        // and a normalised hex and brightness.
        for (int i = settings.partColors.Count - 1; i >= 0; i--)
        {
            if (settings.partColors[i] == null) settings.partColors.RemoveAt(i);
            else { if (settings.partColors[i].colorProperty == null) settings.partColors[i].colorProperty = string.Empty; settings.partColors[i].colorHex = NormalizeHexColor(settings.partColors[i].colorHex); settings.partColors[i].brightnessMultiplier = NormalizeColorBrightness(settings.partColors[i].brightnessMultiplier); }
        }
    }

    /// <summary>
    /// True only when all three components are neither NaN nor infinite, for example (1, 2, 3)
    /// passes and (0, NaN, 0) fails.
    /// </summary>
    private bool IsFiniteVector3(Vector3 value) { return !float.IsNaN(value.x) && !float.IsInfinity(value.x) && !float.IsNaN(value.y) && !float.IsInfinity(value.y) && !float.IsNaN(value.z) && !float.IsInfinity(value.z); }

}
