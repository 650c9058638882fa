/*
 * Builds a catalog of reusable weapon meshes from the game's content databases by reflection, lets
 * the user pick entries in a scrolling picker, and attaches chosen parts to a weapon object.
 * ScanModelPartCatalog resets the shared collections (candidates, visual keys, labels, search
 * terms, prefab cache). It then asks GetAllWeapons on the preferred database and falls back to
 * GetWeapons, then a reflected m_weapons member, only when nothing was added.
 * AddModelPartCandidate rejects duplicates by instance id and by a visual fingerprint.
 * ApplyModelPartsToObject and CaptureModelPartsFromPreview share a child-name prefix to write and
 * read back placed parts. Picker rows are built by a coroutine restarted through a version
 * counter.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Collections.Generic;
using System.Collections;
using System.Reflection;
using System.Linq;
using System.Text;
using System.Globalization;

public partial class WeaponEditor : BaseUnityPlugin
{
    /// <summary>
    /// Reads a named member of a database object and hands each element to
    /// CollectModelPartRootValue until the count limit is reached. A field found anywhere in the
    /// type hierarchy is used first, otherwise GetMemberValue is tried; a read failure is logged at
    /// debug level and adds nothing.
    /// </summary>
    private void CollectModelPartDatabaseCollection(object database, string memberName, HashSet<int> instanceIds, int maxNewCandidates)
    {
        // Returns at once when the global cap is already reached, so a later source cannot push
        // the list past it.
        if (database == null || modelPartCandidates.Count >= MaxModelPartCandidates) return;
        FieldInfo directField = FindFieldInHierarchy(database.GetType(), memberName);
        object value = null;
        try
        {
            if (directField != null) value = directField.GetValue(database);
            else value = GetMemberValue(database, memberName);
        }
        catch (Exception ex)
        {
            Logger.LogDebug("Could not read content collection " + memberName + ": " + ex.Message);
            return;
        }
        if (value == null) return;

        // The limit is the smaller of the global cap and the current count plus this call's
        // budget, with the budget raised to at least 1. Example: cap 500, count 120,
        // maxNewCandidates 0 gives min(500, 121) = 121, so at most one more candidate.
        int limit = Math.Min(MaxModelPartCandidates, modelPartCandidates.Count + Math.Max(1, maxNewCandidates));
        // The dictionary case is tested first because an IDictionary is also IEnumerable, and
        // enumerating it as a plain sequence would yield DictionaryEntry boxes instead of the
        // stored values.
        IDictionary dictionary = value as IDictionary;
        if (dictionary != null)
        {
            foreach (DictionaryEntry entry in dictionary)
            {
                // The count is checked again before each entry because the callee can add
                // candidates on every iteration.
                if (modelPartCandidates.Count >= limit) break;
                CollectModelPartRootValue(entry.Value, instanceIds, limit);
            }
            Logger.LogDebug("Model-part source " + memberName + " entries=" + dictionary.Count + ", candidates total=" + modelPartCandidates.Count);
        }
        else
        {
            IEnumerable enumerable = value as IEnumerable;
            // Strings are excluded because they enumerate as single characters.
            if (enumerable != null && !(value is string))
            {
                int examined = 0;
                foreach (object candidateRoot in enumerable)
                {
                    if (modelPartCandidates.Count >= limit) break;
                    CollectModelPartRootValue(candidateRoot, instanceIds, limit);
                    examined++;
                }
                Logger.LogDebug("Model-part source " + memberName + " examined=" + examined + ", candidates total=" + modelPartCandidates.Count);
            }
        }
    }

    /// <summary>
    /// Finds a parameterless instance method by name, invokes it, and treats the result as a
    /// sequence of weapon roots. GameObjects, and Components resolved to their GameObject, go to
    /// CollectModelPartMeshesFromRoot; other values go to CollectModelPartRootValue. Lookup and
    /// invocation failures are logged and never thrown to the caller.
    /// </summary>
    private void CollectModelPartAccessorCollection(object contentDatabase, string methodName, HashSet<int> instanceIds, int maxNewCandidates)
    {
        if (contentDatabase == null || instanceIds == null || modelPartCandidates.Count >= MaxModelPartCandidates) return;
        MethodInfo method = null;
        try
        {
            Type type = contentDatabase.GetType();
            // Walking BaseType with DeclaredOnly reaches non-public methods declared on base
            // classes, which a single lookup on the derived type does not return; the loop stops
            // at the first match, so the most derived declaration wins.
            while (type != null && method == null)
            {
                // Type.EmptyTypes selects only the overload with no parameters, so other overloads
                // of the same name cannot make the lookup ambiguous.
                method = type.GetMethod(methodName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                type = type.BaseType;
            }
        }
        catch (Exception ex)
        {
            Logger.LogDebug("Model-part accessor lookup failed for " + methodName + ": " + ex.Message);
        }
        if (method == null)
        {
            Logger.LogDebug("Model-part accessor unavailable: ContentDatabase." + methodName + "()");
            return;
        }

        try
        {
            // Reflection wraps exceptions thrown inside the target in TargetInvocationException;
            // the catch below logs GetBaseException to show the inner cause.
            object result = method.Invoke(contentDatabase, null);
            IEnumerable enumerable = result as IEnumerable;
            if (enumerable == null || result is string)
            {
                Logger.LogDebug("Model-part accessor " + methodName + " returned no enumerable collection.");
                return;
            }

            int before = modelPartCandidates.Count;
            // Same limit arithmetic as the dictionary source; before is kept to report how many
            // this accessor added.
            int limit = Math.Min(MaxModelPartCandidates, before + Math.Max(1, maxNewCandidates));
            int examined = 0;
            foreach (object candidateRoot in enumerable)
            {
                if (modelPartCandidates.Count >= limit) break;
                var candidate = candidateRoot as UnityEngine.GameObject;
                var candidateComponent = candidateRoot as UnityEngine.Component;
                // A script component standing for a weapon is resolved to its GameObject, so it is
                // scanned the same way as a plain object.
                if (candidate == null && candidateComponent != null) candidate = candidateComponent.gameObject;
                if (candidate != null) CollectModelPartMeshesFromRoot(candidate, instanceIds, limit);
                else CollectModelPartRootValue(candidateRoot, instanceIds, limit);
                examined++;
            }
            Logger.LogInfo("Model-part public source " + methodName + "(): examined=" + examined + ", added=" + (modelPartCandidates.Count - before) + ".");
        }
        catch (Exception ex)
        {
            Logger.LogWarning("Model-part public source " + methodName + " failed: " + ex.GetBaseException().Message);
        }
    }

    /// <summary>
    /// Rebuilds the catalog from scratch. The scanned flag is cleared first and set again only
    /// after sorting, so an exception part way through leaves it false and the next picker open
    /// scans again.
    /// </summary>
    private void ScanModelPartCatalog()
    {
        modelPartCatalogScanned = false;
        modelPartCandidates.Clear();
        modelPartVisualKeys.Clear();
        modelPartCandidateLabels.Clear();
        modelPartCandidateSearchTerms.Clear();
        modelPartPrefabCache.Clear();
        missingModelPartPrefabNames.Clear();

        // One id set is shared by every source in this scan, so an object reached through two
        // sources is counted once.
        var instanceIds = new HashSet<int>();

        // Put the weapon catalog through ContentDatabase.GetAllWeapons() first and
        // use LandfallContentDatabase only as a fallback. This catalog contains
        // weapon objects only.
        object preferredContentDatabase = GetContentDatabaseInstance();
        object fallbackContentDatabase = GetLandfallContentDatabase();
        string preferredName = preferredContentDatabase != null ? preferredContentDatabase.GetType().FullName : "<not resolved>";
        string fallbackName = fallbackContentDatabase != null ? fallbackContentDatabase.GetType().FullName : "<not resolved>";
        Logger.LogInfo("[ModelParts] Weapon-only scan start. ContentDatabase=" + preferredName + "; LandfallContentDatabase=" + fallbackName + ".");

        int before = modelPartCandidates.Count;
        // Passing the global cap as the budget lets this single source fill the whole catalog.
        CollectModelPartAccessorCollection(preferredContentDatabase, "GetAllWeapons", instanceIds, MaxModelPartCandidates);
        int fromGetAllWeapons = modelPartCandidates.Count - before;
        Logger.LogInfo("[ModelParts] GetAllWeapons() added " + fromGetAllWeapons + " usable mesh candidates.");

        // The fallbacks run only when the primary source added nothing; a partial result from
        // GetAllWeapons is kept as it is, without topping up.
        if (modelPartCandidates.Count == 0 && fallbackContentDatabase != null)
        {
            before = modelPartCandidates.Count;
            CollectModelPartAccessorCollection(fallbackContentDatabase, "GetWeapons", instanceIds, MaxModelPartCandidates);
            Logger.LogInfo("[ModelParts] LandfallContentDatabase.GetWeapons() added " + (modelPartCandidates.Count - before) + " usable mesh candidates.");
        }

        // The second fallback reads the m_weapons member directly, again only when both accessor
        // calls produced no candidates.
        if (modelPartCandidates.Count == 0 && fallbackContentDatabase != null)
        {
            before = modelPartCandidates.Count;
            CollectModelPartDatabaseCollection(fallbackContentDatabase, "m_weapons", instanceIds, MaxModelPartCandidates);
            Logger.LogInfo("[ModelParts] m_weapons dictionary fallback added " + (modelPartCandidates.Count - before) + " usable mesh candidates.");
        }

        // Refreshes the label and search text of each candidate and fills any prefab-cache key not
        // yet present; existing cache entries stay unchanged because of the ContainsKey checks.
        foreach (UnityEngine.GameObject candidate in modelPartCandidates)
        {
            if (candidate == null) continue;
            string label = GetModelPartDisplayName(candidate);
            int instanceId = candidate.GetInstanceID();
            modelPartCandidateLabels[instanceId] = label;
            modelPartCandidateSearchTerms[instanceId] = GetModelPartSearchText(candidate, label);
            string asset = GetModelPartAssetKey(candidate);
            // Each candidate is cached under two keys, its asset key and its object name; when
            // names collide, the first candidate in list order keeps the key.
            if (!modelPartPrefabCache.ContainsKey(asset)) modelPartPrefabCache.Add(asset, candidate);
            if (!modelPartPrefabCache.ContainsKey(candidate.name)) modelPartPrefabCache.Add(candidate.name, candidate);
        }

        // Sorts by display label, falling back to the object name, using case-insensitive ordinal
        // comparison; null entries compare as an empty string and so sort first. Example: "axe"
        // comes before "Bow" because "AXE" precedes "BOW".
        modelPartCandidates.Sort(delegate(UnityEngine.GameObject a, UnityEngine.GameObject b)
        {
            string aName = a != null && modelPartCandidateLabels.ContainsKey(a.GetInstanceID()) ? modelPartCandidateLabels[a.GetInstanceID()] : (a != null ? a.name : string.Empty);
            string bName = b != null && modelPartCandidateLabels.ContainsKey(b.GetInstanceID()) ? modelPartCandidateLabels[b.GetInstanceID()] : (b != null ? b.name : string.Empty);
            return string.Compare(aName, bName, StringComparison.OrdinalIgnoreCase);
        });
        // Marks the catalog as ready, so OpenModelPartPicker reuses it instead of scanning again.
        modelPartCatalogScanned = true;
        Logger.LogInfo("[ModelParts] Weapon-only catalog complete: candidates=" + modelPartCandidates.Count + ", primary GetAllWeapons additions=" + fromGetAllWeapons + ", ContentDatabase=" + preferredName + ", LandfallContentDatabase=" + fallbackName + ".");
        if (modelPartCandidates.Count == 0)
            Logger.LogWarning("[ModelParts] No usable weapon meshes found. Check whether ContentDatabase is ready and inspect the GetAllWeapons/GetWeapons log lines.");
    }

    /// <summary>
    /// Replaces the editor-added parts under root: first every direct child with the part prefix is
    /// removed, then each listed part is created from its catalog prefab with the stored local
    /// position, rotation and scale. A null or empty list therefore just clears the existing parts,
    /// and entries with no name or no available asset are skipped with a warning.
    /// </summary>
    private void ApplyModelPartsToObject(UnityEngine.GameObject root, List<WeaponEditorModelPart> parts)
    {
        if (root == null) return;
        // The loop walks backwards by index, so unparenting a child never shifts an index it has
        // yet to handle. A part is unparented before Destroy, which takes effect only at the end of
        // the frame, so the hierarchy no longer lists it.
        for (int i = root.transform.childCount - 1; i >= 0; i--)
        {
            UnityEngine.Transform child = root.transform.GetChild(i);
            if (child != null && child.name.StartsWith("__WeaponEditorPart__", StringComparison.Ordinal)) { child.SetParent(null, false); UnityEngine.Object.Destroy(child.gameObject); }
        }
        if (parts == null || parts.Count == 0) return;
        foreach (WeaponEditorModelPart part in parts)
        {
            if (part == null || string.IsNullOrEmpty(part.sourceName)) continue;
            UnityEngine.GameObject source = FindModelPartPrefab(part.sourceName);
            if (source == null) { Logger.LogWarning("Model part asset not available: " + part.sourceName); continue; }
            // The child name is the prefix plus the source name; CaptureModelPartsFromPreview
            // strips that prefix to recover sourceName, so both methods must use the same prefix.
            UnityEngine.GameObject instance = CreateStandaloneModelPart(source, root.transform, "__WeaponEditorPart__" + part.sourceName, part.localPosition, part.localEulerAngles, part.localScale);
            if (instance == null) { Logger.LogWarning("Could not create standalone mesh for model part: " + part.sourceName); continue; }
            // The part takes the root's layer, so layer-based rendering and checks treat it like
            // the weapon it hangs on.
            SetLayerRecursively(instance, root.layer);
            // Removes the copied scripts, colliders and rigidbodies, so the new mesh carries no
            // gameplay behaviour or physics.
            DestroyModelPartScriptsOnNewMesh(instance);
        }
    }

    /// <summary>
    /// Destroys every MonoBehaviour, Collider and Rigidbody on the part and its descendants,
    /// inactive ones included because of the true argument. Destroy takes effect at the end of the
    /// frame, so these components still exist for the rest of the current frame.
    /// </summary>
    private void DestroyModelPartScriptsOnNewMesh(UnityEngine.GameObject part)
    {
        if (part == null) return;

        UnityEngine.MonoBehaviour[] behaviours = part.GetComponentsInChildren<UnityEngine.MonoBehaviour>(true);
        foreach (UnityEngine.MonoBehaviour behaviour in behaviours)
            if (behaviour != null) UnityEngine.Object.Destroy(behaviour);

        UnityEngine.Collider[] colliders = part.GetComponentsInChildren<UnityEngine.Collider>(true);
        foreach (UnityEngine.Collider collider in colliders)
            if (collider != null) UnityEngine.Object.Destroy(collider);

        UnityEngine.Rigidbody[] bodies = part.GetComponentsInChildren<UnityEngine.Rigidbody>(true);
        foreach (UnityEngine.Rigidbody body in bodies)
            if (body != null) UnityEngine.Object.Destroy(body);
    }
    /// <summary>
    /// Does the same removal as DestroyModelPartScriptsOnNewMesh but also sets the layer on every
    /// descendant.
    /// </summary>
    private void StripGameplayComponentsFromModelPart(UnityEngine.GameObject part)
    {
        if (part == null) return;
        // Disable and destroy the scripts copied from the source object, drop its
        // colliders and rigidbodies, and move every child onto the part's layer.
        UnityEngine.MonoBehaviour[] behaviours = part.GetComponentsInChildren<UnityEngine.MonoBehaviour>(true);
        foreach (UnityEngine.MonoBehaviour behaviour in behaviours)
        {
            if (behaviour == null) continue;
            // Disabling first stops Update and similar callbacks right away, since the Destroy
            // call on the next line only takes effect at the end of the frame.
            behaviour.enabled = false;
            UnityEngine.Object.Destroy(behaviour);
        }

        UnityEngine.Collider[] colliders = part.GetComponentsInChildren<UnityEngine.Collider>(true);
        foreach (UnityEngine.Collider collider in colliders)
            if (collider != null) UnityEngine.Object.Destroy(collider);

        UnityEngine.Rigidbody[] bodies = part.GetComponentsInChildren<UnityEngine.Rigidbody>(true);
        foreach (UnityEngine.Rigidbody body in bodies)
            if (body != null) UnityEngine.Object.Destroy(body);

        UnityEngine.Transform[] transforms = part.GetComponentsInChildren<UnityEngine.Transform>(true);
        // The list includes the part's own transform, which simply keeps its current layer.
        foreach (UnityEngine.Transform transform in transforms)
            if (transform != null) transform.gameObject.layer = part.layer;
    }

    /// <summary>
    /// Rebuilds workingModelParts from the preview's direct children that carry the part prefix,
    /// storing each one's local position, Euler angles and scale. Only direct children are checked,
    /// which is where ApplyModelPartsToObject places parts. Example: a child named
    /// "__WeaponEditorPart__Sword" yields sourceName "Sword".
    /// </summary>
    private void CaptureModelPartsFromPreview()
    {
        if (previewModel == null) return;
        var captured = new List<WeaponEditorModelPart>();
        for (int i = 0; i < previewModel.transform.childCount; i++)
        {
            UnityEngine.Transform child = previewModel.transform.GetChild(i);
            if (child == null || !child.name.StartsWith("__WeaponEditorPart__", StringComparison.Ordinal)) continue;
            string sourceName = child.name.Substring("__WeaponEditorPart__".Length);
            captured.Add(new WeaponEditorModelPart { sourceName = sourceName, localPosition = child.localPosition, localEulerAngles = child.localEulerAngles, localScale = child.localScale });
        }
        // The list is replaced as a whole; with no preview the method returns earlier and leaves
        // workingModelParts untouched.
        workingModelParts.Clear();
        workingModelParts.AddRange(captured);
    }

    /// <summary>
    /// Opens the picker overlay. It needs a selected preview, brings an already open picker to the
    /// front instead of creating a second one, and scans the catalog only when no scan has
    /// completed. It then builds the backdrop, panel, buttons, search field and a masked vertical
    /// scroll view, and starts the row build.
    /// </summary>
    private void OpenModelPartPicker()
    {
        if (previewModel == null) { UpdateStatus("Status: Select a weapon before adding model parts"); return; }
        // A non-null backdrop means the picker is already open.
        if (modelPartPickerBackdrop != null) { modelPartPickerBackdrop.transform.SetAsLastSibling(); return; }
        if (!modelPartCatalogScanned) ScanModelPartCatalog(); else Logger.LogInfo("[ModelParts] Reusing cached model-part catalog (" + modelPartCandidates.Count + " candidates).");

        UnityEngine.GameObject backdrop = CreatePanel(editorCanvas.transform, "ModelPartPickerBackdrop", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, new Color(0.01f, 0.015f, 0.025f, 0.82f));
        // The field is set before rows are built because RebuildModelPartPickerRows returns early
        // while the backdrop is null.
        modelPartPickerBackdrop = backdrop;
        backdrop.transform.SetAsLastSibling();
        UnityEngine.GameObject panel = CreatePanel(backdrop.transform, "ModelPartPickerPanel", new Vector2(0.22f, 0.13f), new Vector2(0.78f, 0.87f), Vector2.zero, Vector2.zero, new Color(0.105f, 0.125f, 0.155f, 0.99f));
        CreateLabel(panel.transform, "ModelPartPickerTitle", "ADD A TABS WEAPON MODEL PART", new Vector2(0.05f, 0.91f), new Vector2(0.72f, 0.98f), Vector2.zero, Vector2.zero, 17, Color.white, TextAnchor.MiddleLeft);
        CreateButton(panel.transform, "ModelPartPickerRescan", "RESCAN", new Vector2(0.81f, 0.945f), new Vector2(82f, 28f), RescanModelPartCatalog, new Color(0.19f, 0.43f, 0.66f, 1f), Color.white);
        CreateButton(panel.transform, "ModelPartPickerClose", "CLOSE", new Vector2(0.93f, 0.945f), new Vector2(72f, 28f), CloseModelPartPicker, default(Color), default(Color));

        modelPartPickerSearchInput = CreateInputField(panel.transform, "ModelPartPickerSearch", "Search weapon name, part name, or mesh...", new Vector2(0.5f,0.875f), new Vector2(460f,30f));
        modelPartPickerCountLabel = CreateLabel(panel.transform, "ModelPartPickerCount", "Loading weapon meshes from the TABS database...", new Vector2(0.05f,0.825f), new Vector2(0.95f,0.865f), Vector2.zero, Vector2.zero, 11, new Color(0.78f,0.84f,0.91f,1f), TextAnchor.MiddleLeft);

        GameObject viewport = new GameObject("ModelPartPickerViewport");
        viewport.transform.SetParent(panel.transform, false);
        RectTransform viewportRect = viewport.AddComponent<RectTransform>();
        viewportRect.anchorMin = new Vector2(0.045f, 0.055f);
        viewportRect.anchorMax = new Vector2(0.955f, 0.82f);
        viewportRect.offsetMin = Vector2.zero;
        viewportRect.offsetMax = Vector2.zero;
        Image viewportImage = viewport.AddComponent<Image>();
        viewportImage.color = new Color(0.055f,0.067f,0.087f,1f);
        ApplyRoundedCorners(viewportImage);
        // The mask clips rows to the viewport; showMaskGraphic keeps the viewport's own background
        // visible.
        Mask viewportMask = viewport.AddComponent<Mask>();
        viewportMask.showMaskGraphic = true;
        GameObject contentObject = new GameObject("ModelPartPickerContent");
        contentObject.transform.SetParent(viewport.transform, false);
        modelPartPickerContent = contentObject.transform;
        modelPartPickerContentRect = contentObject.AddComponent<RectTransform>();
        // Anchoring the content to the top edge with a top pivot makes its height grow downward
        // from the viewport top, which clamped vertical scrolling relies on; it starts at zero
        // size.
        modelPartPickerContentRect.anchorMin = new Vector2(0f,1f); modelPartPickerContentRect.anchorMax = new Vector2(1f,1f); modelPartPickerContentRect.pivot = new Vector2(0.5f,1f);
        modelPartPickerContentRect.anchoredPosition = Vector2.zero; modelPartPickerContentRect.sizeDelta = Vector2.zero;
        modelPartPickerScroll = viewport.AddComponent<ScrollRect>();
        modelPartPickerScroll.content = modelPartPickerContentRect; modelPartPickerScroll.viewport = viewportRect;
        modelPartPickerScroll.horizontal = false; modelPartPickerScroll.vertical = true; modelPartPickerScroll.movementType = ScrollRect.MovementType.Clamped; modelPartPickerScroll.scrollSensitivity = 35f;

        // Each change of the search text restarts the row build; the new text passed to the
        // listener is not used here.
        modelPartPickerSearchInput.onValueChanged.AddListener(delegate(string ignored) { RebuildModelPartPickerRows(); });
        RebuildModelPartPickerRows();
        ApplyDarkTheme();
        // The count shown is taken right after scanning, while the coroutine may still be building
        // rows.
        UpdateStatus(modelPartCandidates.Count > 0 ? "Loaded " + modelPartCandidates.Count + " mesh parts from TABS weapons." : "No TABS weapon meshes found. Check LogOutput.log, then try RESCAN.");
    }

    /// <summary>
    /// Forces a new scan even when a catalog is cached, then rebuilds rows; with the picker closed
    /// the rebuild only advances the version counter.
    /// </summary>
    private void RescanModelPartCatalog()
    {
        ScanModelPartCatalog();
        RebuildModelPartPickerRows();
        UpdateStatus(modelPartCandidates.Count > 0 ? "Rescan found " + modelPartCandidates.Count + " mesh parts from TABS weapons." : "Still no weapon meshes. Check [ModelParts] lines in BepInEx/LogOutput.log.");
    }

    /// <summary>
    /// Builds a text fingerprint used to drop visually identical objects: mesh kind, mesh name,
    /// vertex and submesh counts, mesh bounds size, local scale, then each shared material name.
    /// Only components on the object itself are read, and an object with no mesh gets an empty key.
    /// </summary>
    private string GetModelPartVisualKey(UnityEngine.GameObject candidate)
    {
        if (candidate == null) return string.Empty;

        Mesh mesh = null;
        UnityEngine.MeshFilter meshFilter = candidate.GetComponent<UnityEngine.MeshFilter>();
        if (meshFilter != null) mesh = meshFilter.sharedMesh;
        if (mesh == null)
        {
            UnityEngine.SkinnedMeshRenderer skinned = candidate.GetComponent<UnityEngine.SkinnedMeshRenderer>();
            if (skinned != null) mesh = skinned.sharedMesh;
        }
        if (mesh == null) return string.Empty;

        Vector3 meshSize = mesh.bounds.size;
        Vector3 localScale = candidate.transform != null ? candidate.transform.localScale : Vector3.one;
        StringBuilder key = new StringBuilder();
        // Invariant culture keeps '.' as the decimal separator whatever the system locale, and
        // "0.###" rounds to three places and drops trailing zeros, e.g. 1.2000 becomes "1.2" and
        // 0.00049 becomes "0".
        key.Append(GetModelPartMeshKind(candidate)).Append('|').Append(mesh.name ?? string.Empty).Append('|')
            .Append(mesh.vertexCount).Append('|').Append(mesh.subMeshCount).Append('|')
            .Append(meshSize.x.ToString("0.###", CultureInfo.InvariantCulture)).Append(',')
            .Append(meshSize.y.ToString("0.###", CultureInfo.InvariantCulture)).Append(',')
            .Append(meshSize.z.ToString("0.###", CultureInfo.InvariantCulture)).Append('|')
            .Append(localScale.x.ToString("0.###", CultureInfo.InvariantCulture)).Append(',')
            .Append(localScale.y.ToString("0.###", CultureInfo.InvariantCulture)).Append(',')
            .Append(localScale.z.ToString("0.###", CultureInfo.InvariantCulture));

        UnityEngine.Renderer renderer = candidate.GetComponent<UnityEngine.Renderer>();
        if (renderer != null)
        {
            Material[] materials = renderer.sharedMaterials;
            for (int i = 0; i < materials.Length; i++)
                key.Append('|').Append(materials[i] != null ? materials[i].name : "<null>");
        }
        return key.ToString();
    }

    /// <summary>
    /// Adds a GameObject when IsReusableMeshObject accepts it and no earlier candidate has the same
    /// instance id or visual key, then records its label, search text and prefab-cache entries. An
    /// object with an empty visual key skips the second duplicate check.
    /// </summary>
    private void AddModelPartCandidate(UnityEngine.GameObject candidate, HashSet<int> instanceIds)
    {
        if (candidate == null || instanceIds == null || !IsReusableMeshObject(candidate)) return;
        int instanceId = candidate.GetInstanceID();
        // The id is recorded before the visual-key check, so an object rejected as a visual
        // duplicate is not evaluated again later in the same scan.
        if (!instanceIds.Add(instanceId)) return;

        string visualKey = GetModelPartVisualKey(candidate);
        if (!string.IsNullOrEmpty(visualKey) && !modelPartVisualKeys.Add(visualKey)) return;

        modelPartCandidates.Add(candidate);
        string label = GetModelPartDisplayName(candidate);
        modelPartCandidateLabels[instanceId] = label;
        modelPartCandidateSearchTerms[instanceId] = GetModelPartSearchText(candidate, label);
        string asset = GetModelPartAssetKey(candidate);
        if (!modelPartPrefabCache.ContainsKey(asset)) modelPartPrefabCache.Add(asset, candidate);
        if (!modelPartPrefabCache.ContainsKey(candidate.name)) modelPartPrefabCache.Add(candidate.name, candidate);
    }

    /// <summary>
    /// Returns true when every whitespace-separated word of the query occurs in searchText,
    /// ignoring case. A blank query matches everything, and empty searchText fails any non-blank
    /// query. Example: "red sword" matches "Red Long Sword" but not "Red Axe".
    /// </summary>
    private bool ModelPartSearchMatches(string searchText, string query)
    {
        if (string.IsNullOrWhiteSpace(query)) return true;
        if (string.IsNullOrEmpty(searchText)) return false;

        // Weapon/unit names, mesh names and game metadata can all appear here.
        // Space-separated words act as an AND filter without risky regex input.
        string[] tokens = query.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < tokens.Length; i++)
            if (searchText.IndexOf(tokens[i], StringComparison.OrdinalIgnoreCase) < 0) return false;
        return true;
    }

    private void RebuildModelPartPickerRows()
    {
        // Stops an unfinished build so two coroutines never fill the same content at once.
        if (modelPartPickerRowsRoutine != null)
        {
            StopCoroutine(modelPartPickerRowsRoutine);
            modelPartPickerRowsRoutine = null;
        }

        // The counter advances before the early return, and the number current at this call is
        // passed to the new coroutine.
        modelPartPickerBuildVersion++;
        int buildVersion = modelPartPickerBuildVersion;
        if (modelPartPickerBackdrop == null) return;
        // Restores lost references from the remaining field or by the hierarchy path, which must
        // match the object names created in OpenModelPartPicker.
        if (modelPartPickerContent == null && modelPartPickerContentRect != null) modelPartPickerContent = modelPartPickerContentRect.transform;
        if (modelPartPickerContent == null)
        {
            var existingContent = modelPartPickerBackdrop.transform.Find("ModelPartPickerPanel/ModelPartPickerViewport/ModelPartPickerContent");
            if (existingContent != null) modelPartPickerContent = existingContent;
        }
        if (modelPartPickerContentRect == null && modelPartPickerContent != null) modelPartPickerContentRect = modelPartPickerContent.GetComponent<RectTransform>();
        // The true argument also finds the scroll rect while it is inactive.
        if (modelPartPickerScroll == null && modelPartPickerBackdrop != null) modelPartPickerScroll = modelPartPickerBackdrop.GetComponentInChildren<ScrollRect>(true);
        if (modelPartPickerCountLabel != null) modelPartPickerCountLabel.text = "Preparing " + modelPartCandidates.Count + " mesh parts...";

        // Build pages for the already scanned candidates. In extremely large
        // mod/game installs this avoids one giant frame; the full weapon catalog
        // itself is scanned once when the picker is first opened.
        modelPartPickerRowsRoutine = StartCoroutine(BuildModelPartPickerRowsIncremental(buildVersion));
    }
}
