/*
 * Edits the weapon preview's transforms and keeps the editor's derived state in step with them.
 * Inspector fields, reset actions, part cycling and removal all change a transform. Most of these
 * edits then call CaptureModelPartsFromPreview, SyncTransformInspector and
 * ScheduleCurrentWeaponDraftSave in turn. A gizmo of trigger colliders on the preview layer maps
 * each collider to an axis in modelPartGizmoAxes; raycasts through the preview image pick a
 * collider, and mouse deltas then move, rotate or scale the selected part. Prefab catalogs of
 * effects, explosion or skill bursts, and projectiles are scanned from loaded resources once each,
 * guarded by their scanned flags.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public partial class WeaponEditor : BaseUnityPlugin
{
    private void ApplyTransformInspectorValues()
    {
        // Does nothing while refreshingTransformInspector is set or no transform is selected.
        if (refreshingTransformInspector || selectedTransformTarget == null) return;
        var t = selectedTransformTarget;
        // The current values are also passed to ReadTransformField as fallbacks, so a field group
        // with fewer than three entries leaves that vector as it is.
        Vector3 position = t.localPosition;
        Vector3 rotation = t.localEulerAngles;
        Vector3 scale = t.localScale;
        if (transformPositionFields.Count >= 3)
            position = new Vector3(
                ReadTransformField(transformPositionFields[0], position.x),
                ReadTransformField(transformPositionFields[1], position.y),
                ReadTransformField(transformPositionFields[2], position.z));
        if (transformRotationFields.Count >= 3)
            rotation = new Vector3(
                ReadTransformField(transformRotationFields[0], rotation.x),
                ReadTransformField(transformRotationFields[1], rotation.y),
                ReadTransformField(transformRotationFields[2], rotation.z));
        if (transformScaleFields.Count >= 3)
            scale = new Vector3(
                ReadTransformField(transformScaleFields[0], scale.x),
                ReadTransformField(transformScaleFields[1], scale.y),
                ReadTransformField(transformScaleFields[2], scale.z));
        // Every scale axis goes through ClampUserScale, whatever its source, before it reaches the
        // transform.
        scale.x = ClampUserScale(scale.x);
        scale.y = ClampUserScale(scale.y);
        scale.z = ClampUserScale(scale.z);

        t.localPosition = position;
        t.localEulerAngles = rotation;
        t.localScale = scale;

        // For the root preview model, the raw transform values are turned back into the editor's
        // weapon-level scale and offset settings.
        if (previewModel != null && t == previewModel.transform)
        {
            // Root transform is the single preview truth for scale, rotation and display offset.
            float equivalentScale = Mathf.Pow(Mathf.Abs(scale.x * scale.y * scale.z), 1f / 3f);
            // Divides out previewFitScale so the stored scale is relative to the fitted size, e.g.
            // equivalent 2 with fit 0.5 gives 4 before clamping. Max(0.001) prevents division by
            // zero.
            customWeaponScale = ClampUserScale(equivalentScale / Mathf.Max(0.001f, previewFitScale));
            // Adds back the fit center scaled by the new local scale, e.g. center (0, 0.1, 0) at
            // scale 2 adds 0.2 to y, so the offset is stored independently of localPosition.
            previewRootPositionOffset = position + Vector3.Scale(previewFitCenter, t.localScale);
            // The slider write is bracketed by updatingScaleControls, which marks this scale
            // update as code-driven.
            updatingScaleControls = true;
            if (weaponScaleSlider != null) weaponScaleSlider.value = ScaleToSliderValue(customWeaponScale);
            updatingScaleControls = false;
            UpdateScaleValueLabels();
            // SetTextWithoutNotify refreshes the grip fields without raising their change events,
            // so no edit handler runs again. The invariant culture with "0.####" keeps a '.'
            // separator and at most four decimals, e.g. 0.12345 becomes "0.1235".
            if (gripPositionXInput != null) gripPositionXInput.SetTextWithoutNotify(previewRootPositionOffset.x.ToString("0.####", CultureInfo.InvariantCulture));
            if (gripPositionYInput != null) gripPositionYInput.SetTextWithoutNotify(previewRootPositionOffset.y.ToString("0.####", CultureInfo.InvariantCulture));
            if (gripPositionZInput != null) gripPositionZInput.SetTextWithoutNotify(previewRootPositionOffset.z.ToString("0.####", CultureInfo.InvariantCulture));
            if (gripRotationXInput != null) gripRotationXInput.SetTextWithoutNotify(rotation.x.ToString("0.####", CultureInfo.InvariantCulture));
            if (gripRotationYInput != null) gripRotationYInput.SetTextWithoutNotify(rotation.y.ToString("0.####", CultureInfo.InvariantCulture));
            if (gripRotationZInput != null) gripRotationZInput.SetTextWithoutNotify(rotation.z.ToString("0.####", CultureInfo.InvariantCulture));
        }

        // Keeps the gizmo on the edited part: it follows the part's world position and the part's
        // parent frame.
        if (selectedModelPartTransform == t && modelPartGizmoRoot != null)
        {
            modelPartGizmoRoot.transform.position = t.position;
            modelPartGizmoRoot.transform.rotation = GetModelPartGizmoWorldRotation();
        }

        // Records the part layout first. SyncTransforms then lets raycasts against the gizmo
        // colliders see the new poses before the inspector refreshes and the draft save is queued.
        CaptureModelPartsFromPreview();
        Physics.SyncTransforms();
        SyncTransformInspector();
        ScheduleCurrentWeaponDraftSave();
    }

    private void ResetSelectedTransform()
    {
        if (selectedTransformTarget == null) return;
        // For the root, the rotation, display offset and custom scale return to neutral, and
        // ApplyPreviewScale reapplies the scale of 1. The grip fields are reset to "0" to match.
        if (previewModel != null && selectedTransformTarget == previewModel.transform)
        {
            selectedTransformTarget.localRotation = Quaternion.identity;
            previewRootPositionOffset = Vector3.zero;
            customWeaponScale = 1f;
            updatingScaleControls = true;
            if (weaponScaleSlider != null) weaponScaleSlider.value = ScaleToSliderValue(customWeaponScale);
            updatingScaleControls = false;
            UpdateScaleValueLabels();
            ApplyPreviewScale(customWeaponScale);
            if (gripPositionXInput != null) gripPositionXInput.SetTextWithoutNotify("0");
            if (gripPositionYInput != null) gripPositionYInput.SetTextWithoutNotify("0");
            if (gripPositionZInput != null) gripPositionZInput.SetTextWithoutNotify("0");
            if (gripRotationXInput != null) gripRotationXInput.SetTextWithoutNotify("0");
            if (gripRotationYInput != null) gripRotationYInput.SetTextWithoutNotify("0");
            if (gripRotationZInput != null) gripRotationZInput.SetTextWithoutNotify("0");
        }
        else
        {
            // Any other transform returns to its parent's origin with identity rotation and unit
            // scale.
            selectedTransformTarget.localPosition = Vector3.zero;
            selectedTransformTarget.localRotation = Quaternion.identity;
            selectedTransformTarget.localScale = Vector3.one;
        }

        SyncTransformInspector();
        // The gizmo is rebuilt only when the reset transform is the selected model part, so it
        // matches the part's new pose.
        if (selectedModelPartTransform == selectedTransformTarget)
            RebuildModelPartGizmo();
        CaptureModelPartsFromPreview();
        ScheduleCurrentWeaponDraftSave();
        UpdateStatus("Transform reset: " + selectedTransformTarget.name);
    }

    private void SelectNextModelPart()
    {
        if (previewModel == null) { UpdateStatus("Select a weapon first"); return; }
        // Only direct children of the preview root whose names carry the part prefix count as
        // added parts.
        var parts = new List<Transform>();
        for (int index = 0; index < previewModel.transform.childCount; index++)
        {
            Transform child = previewModel.transform.GetChild(index);
            if (child != null && child.name.StartsWith("__WeaponEditorPart__", StringComparison.Ordinal))
                parts.Add(child);
        }
        if (parts.Count == 0) { UpdateStatus("No added parts yet — click ADD MODEL PART"); return; }
        int current = parts.IndexOf(selectedModelPartTransform);
        // IndexOf gives -1 when no part is selected, so (-1 + 1 + n) % n picks the first part.
        // With 3 parts and index 2 selected, (2 + 1 + 3) % 3 = 0 wraps back to the start.
        selectedModelPartTransform = parts[(current + 1 + parts.Count) % parts.Count];
        selectedTransformTarget = selectedModelPartTransform;
        RebuildModelPartGizmo();
        RefreshTransformExplorer();
        // The prefix is stripped so the status shows only the part's own name.
        UpdateStatus("Selected part: " + selectedModelPartTransform.name.Substring("__WeaponEditorPart__".Length));
    }

    private void RemoveSelectedModelPart()
    {
        // Deletion is allowed only for a selected transform carrying the added-part prefix, so
        // bones and meshes of the weapon itself are never removed here.
        if (previewModel == null || selectedModelPartTransform == null || !selectedModelPartTransform.name.StartsWith("__WeaponEditorPart__", StringComparison.Ordinal))
        { UpdateStatus("Select an added Model Part in HIERARCHY before deleting it"); return; }
        Transform part = selectedModelPartTransform;
        string displayName = part.name.Substring("__WeaponEditorPart__".Length);
        // Detaching first matters because Destroy takes effect at the end of the frame. Without
        // it, the CaptureModelPartsFromPreview call below would still find the part under the
        // preview root.
        part.SetParent(null, false);
        selectedModelPartTransform = null;
        // Selection falls back to the preview root, so the inspector keeps a valid target.
        selectedTransformTarget = previewModel.transform;
        DestroyModelPartGizmo();
        if (part.gameObject != null) Destroy(part.gameObject);
        CaptureModelPartsFromPreview();
        RefreshTransformExplorer();
        SyncTransformInspector();
        UpdateTransformDeleteButtonState();
        ScheduleCurrentWeaponDraftSave();
        UpdateStatus("Removed Model Part: " + displayName + " — draft saved");
    }

    /// <summary>
    /// Destroys the picker UI and clears every cached reference to it. It also stops the
    /// row-building coroutine, so rows are not added to a destroyed list.
    /// </summary>
    private void CloseModelPartPicker()
    {
        if (modelPartPickerBackdrop != null) Destroy(modelPartPickerBackdrop);
        modelPartPickerBackdrop = null; modelPartPickerContent = null; modelPartPickerContentRect = null;
        modelPartPickerScroll = null; modelPartPickerSearchInput = null; modelPartPickerCountLabel = null;
        if (modelPartPickerRowsRoutine != null) { StopCoroutine(modelPartPickerRowsRoutine); modelPartPickerRowsRoutine = null; }
    }

    private void DestroyModelPartGizmo()
    {
        // The handle materials are made by PaintGizmoObject, so they go with the gizmo.
        if (modelPartGizmoRoot != null) foreach (Renderer handle in modelPartGizmoRoot.GetComponentsInChildren<Renderer>(true)) Destroy(handle.sharedMaterial);
        if (modelPartGizmoRoot != null) Destroy(modelPartGizmoRoot);
        modelPartGizmoRoot = null;
        // Clearing the axis map and drag state ends any drag in progress, so later raycasts cannot
        // resolve to destroyed colliders.
        modelPartGizmoAxes.Clear();
        draggingModelPartAxis = false;
        activeModelPartAxis = Vector3.zero;
    }

    /// <summary>
    /// The gizmo uses the part's parent frame, the same space as localPosition, so a handle's axis
    /// matches the direction the part moves. Without a parent, it falls back to the stage rotation,
    /// then to identity.
    /// </summary>
    private Quaternion GetModelPartGizmoWorldRotation()
    {
        if (selectedModelPartTransform != null && selectedModelPartTransform.parent != null)
            return selectedModelPartTransform.parent.rotation;
        return previewStage != null ? previewStage.transform.rotation : Quaternion.identity;
    }

    private void SyncModelPartGizmoPose()
    {
        if (modelPartGizmoRoot == null) return;
        // Only the gizmo's pose is updated here; its handles are not recreated.
        if (selectedModelPartTransform != null) modelPartGizmoRoot.transform.position = selectedModelPartTransform.position;
        modelPartGizmoRoot.transform.rotation = GetModelPartGizmoWorldRotation();
    }

    /// <summary>
    /// Recreates the gizmo from scratch for the current modelPartGizmoMode. "ROTATE" builds rings;
    /// any other mode builds axis handles, and "SCALE" adds a uniform-scale cube at the centre.
    /// </summary>
    private void RebuildModelPartGizmo()
    {
        DestroyModelPartGizmo();
        // Without a selected part or a preview stage, only the old gizmo is removed.
        if (selectedModelPartTransform == null || previewStage == null) return;
        modelPartGizmoRoot = new GameObject("WeaponEditor_ModelPartGizmo");
        modelPartGizmoRoot.transform.SetParent(previewStage.transform, false);
        modelPartGizmoRoot.transform.position = selectedModelPartTransform.position;
        modelPartGizmoRoot.transform.rotation = GetModelPartGizmoWorldRotation();
        // The gizmo must sit on PreviewLayer, because TryStartModelPartAxisDrag raycasts only
        // against that layer.
        SetLayerRecursively(modelPartGizmoRoot, PreviewLayer);

        if (modelPartGizmoMode == "ROTATE")
        {
            // Drag a ring to rotate around that axis. Trigger colliders on the preview layer keep the rings clickable via preview raycast.
            CreateModelPartRotationRing(Vector3.right, new Color(0.92f, 0.15f, 0.13f, 1f), "X");
            CreateModelPartRotationRing(Vector3.up, new Color(0.15f, 0.68f, 0.2f, 1f), "Y");
            CreateModelPartRotationRing(Vector3.forward, new Color(0.12f, 0.38f, 0.95f, 1f), "Z");
        }
        else
        {
            CreateModelPartAxisHandle(Vector3.right, Vector3.right, new Color(0.92f, 0.15f, 0.13f, 1f), "X");
            CreateModelPartAxisHandle(Vector3.up, Vector3.up, new Color(0.15f, 0.68f, 0.2f, 1f), "Y");
            // The Z handle is drawn along a diagonal screen direction (camera right plus 0.55 up),
            // converted into gizmo-local space, so it does not point straight at the viewer. It
            // still moves the part along local forward.
            Vector3 movementZ = Vector3.forward;
            if (previewCamera != null)
            {
                Vector3 diagonalScreenAxis = (previewCamera.transform.right + previewCamera.transform.up * 0.55f).normalized;
                Vector3 localZ = modelPartGizmoRoot.transform.InverseTransformDirection(diagonalScreenAxis);
                // A near-zero result would give no usable direction, so the plain forward axis is
                // kept instead.
                if (localZ.sqrMagnitude > 0.001f) movementZ = localZ.normalized;
            }
            CreateModelPartAxisHandle(movementZ, Vector3.forward, new Color(0.12f, 0.38f, 0.95f, 1f), "Z");
            if (modelPartGizmoMode == "SCALE")
            {
                var scaleHandle = GameObject.CreatePrimitive(PrimitiveType.Cube);
                scaleHandle.name = "ScaleHandle_Uniform"; scaleHandle.transform.SetParent(modelPartGizmoRoot.transform, false);
                scaleHandle.transform.localPosition = Vector3.zero; scaleHandle.transform.localRotation = Quaternion.identity;
                scaleHandle.transform.localScale = Vector3.one * 0.11f; scaleHandle.layer = PreviewLayer;
                PaintGizmoObject(scaleHandle, new Color(1f,0.73f,0.12f,1f));
                Collider scaleCollider = scaleHandle.GetComponent<Collider>();
                // The zero vector stored for the cube tells MoveSelectedModelPartAlongAxis to
                // scale all three axes together.
                if (scaleCollider != null) { scaleCollider.isTrigger = true; modelPartGizmoAxes[scaleCollider] = Vector3.zero; }
            }
        }
        // SyncTransforms makes the new colliders raycastable at once, before the next physics
        // step.
        Physics.SyncTransforms();

    }

    /// <summary>
    /// Builds a ring of 24 small sphere colliders with radius 0.43 in the plane perpendicular to
    /// the axis, one every 15 degrees. For example, index 6 gives angle π/2, which is (0, 0, 0.43)
    /// on the X ring.
    /// </summary>
    private void CreateModelPartRotationRing(Vector3 axis, Color color, string axisName)
    {
        if (modelPartGizmoRoot == null) return;
        const int segments = 24;
        for (int index = 0; index < segments; index++)
        {
            float angle = Mathf.PI * 2f * index / segments;
            Vector3 localOffset;
            if (axis == Vector3.right) localOffset = new Vector3(0f, Mathf.Cos(angle) * 0.43f, Mathf.Sin(angle) * 0.43f);
            else if (axis == Vector3.up) localOffset = new Vector3(Mathf.Cos(angle) * 0.43f, 0f, Mathf.Sin(angle) * 0.43f);
            else localOffset = new Vector3(Mathf.Cos(angle) * 0.43f, Mathf.Sin(angle) * 0.43f, 0f);
            GameObject handle = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            handle.name = "Rotate_" + axisName + "_" + index;
            handle.transform.SetParent(modelPartGizmoRoot.transform, false);
            handle.transform.localPosition = localOffset;
            handle.transform.localRotation = Quaternion.identity;
            handle.transform.localScale = Vector3.one * 0.055f;
            handle.layer = PreviewLayer;
            PaintGizmoObject(handle, color);
            Collider collider = handle.GetComponent<Collider>();
            // Each sphere's collider maps to the ring's axis, so clicking any sphere starts a
            // rotation about that axis.
            if (collider != null) { collider.isTrigger = true; modelPartGizmoAxes[collider] = axis; }
        }
    }

    /// <summary>
    /// The visual and movement axes are kept apart: the Z handle can be drawn at an angle but still
    /// move along forward. Only movementAxis is stored for the colliders.
    /// </summary>
    private void CreateModelPartAxisHandle(Vector3 visualAxis, Vector3 movementAxis, Color color, string axisName)
    {
        if (modelPartGizmoRoot == null) return;
        GameObject shaft = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
        shaft.name = "Axis_" + axisName + "_Shaft";
        shaft.transform.SetParent(modelPartGizmoRoot.transform, false);
        // Unity's cylinder primitive is 2 units tall, so a Y scale of 0.24 centred at 0.24 spans 0
        // to 0.48 along the axis, with the tip sphere just beyond at 0.52.
        shaft.transform.localPosition = visualAxis * 0.24f;
        shaft.transform.localRotation = Quaternion.FromToRotation(Vector3.up, visualAxis);
        shaft.transform.localScale = new Vector3(0.018f, 0.24f, 0.018f);
        shaft.layer = PreviewLayer;
        PaintGizmoObject(shaft, color);
        Collider shaftCollider = shaft.GetComponent<Collider>();
        if (shaftCollider != null) { shaftCollider.isTrigger = true; modelPartGizmoAxes[shaftCollider] = movementAxis; }
        GameObject tip = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        tip.name = "Axis_" + axisName + "_Handle";
        tip.transform.SetParent(modelPartGizmoRoot.transform, false);
        tip.transform.localPosition = visualAxis * 0.52f;
        tip.transform.localRotation = Quaternion.identity;
        tip.transform.localScale = Vector3.one * 0.095f;
        tip.layer = PreviewLayer;
        PaintGizmoObject(tip, color);
        Collider tipCollider = tip.GetComponent<Collider>();
        if (tipCollider != null) { tipCollider.isTrigger = true; modelPartGizmoAxes[tipCollider] = movementAxis; }
    }

    /// <summary>
    /// Tries an unlit colour shader and falls back to a sprite shader. If neither is found, the
    /// renderer keeps its default material.
    /// </summary>
    private void PaintGizmoObject(GameObject target, Color color)
    {
        if (target == null) return;
        Renderer renderer = target.GetComponent<Renderer>(); if (renderer == null) return;
        Shader shader = Shader.Find("Unlit/Color"); if (shader == null) shader = Shader.Find("Sprites/Default");
        if (shader != null) { var material = new Material(shader); material.color = color; renderer.material = material; }
    }

    /// <summary>
    /// Turns a screen point over the preview image into a ray from the preview camera. The screen
    /// point goes to the image's local rect, then to a 0..1 viewport position. The null camera fits
    /// a screen-space overlay canvas.
    /// </summary>
    private Ray GetPreviewCameraRay(Vector2 screenPosition)
    {
        if (previewImage == null || previewCamera == null) return default(Ray);
        Vector2 local;
        RectTransform rect = previewImage.rectTransform;
        RectTransformUtility.ScreenPointToLocalPointInRectangle(rect, screenPosition, null, out local);
        Rect r = rect.rect;
        // With xMin -200 and width 400, local x 0 gives u = 0.5. Clamp01 pins points outside the
        // image to its edge, and Max(1) guards a zero-size rect.
        float u = Mathf.Clamp01((local.x - r.xMin) / Mathf.Max(1f, r.width));
        float v = Mathf.Clamp01((local.y - r.yMin) / Mathf.Max(1f, r.height));
        return previewCamera.ViewportPointToRay(new Vector3(u, v, 0f));
    }

    /// <summary>
    /// Reverses GetPreviewCameraRay: viewport to image-local point, then to world, then to screen
    /// pixels. It returns zero when the image or camera is missing.
    /// </summary>
    private Vector2 WorldToPreviewScreenPoint(Vector3 worldPosition)
    {
        if (previewImage == null || previewCamera == null) return Vector2.zero;
        Vector3 viewport = previewCamera.WorldToViewportPoint(worldPosition);
        Rect r = previewImage.rectTransform.rect;
        Vector3 local = new Vector3(r.xMin + viewport.x * r.width, r.yMin + viewport.y * r.height, 0f);
        Vector3 world = previewImage.rectTransform.TransformPoint(local);
        return RectTransformUtility.WorldToScreenPoint(null, world);
    }

    private bool TryStartModelPartAxisDrag(Vector2 screenPosition)
    {
        if (previewCamera == null || modelPartGizmoAxes.Count == 0 || selectedModelPartTransform == null) return false;
        Ray ray = GetPreviewCameraRay(screenPosition);
        RaycastHit hit;
        // Triggers must be included, since every gizmo collider is a trigger. The mask limits hits
        // to the preview layer within 100 units.
        if (!Physics.Raycast(ray, out hit, 100f, 1 << PreviewLayer, QueryTriggerInteraction.Collide)) return false;
        Vector3 movementAxis;
        // A hit on anything other than a gizmo collider starts no drag.
        if (!modelPartGizmoAxes.TryGetValue(hit.collider, out movementAxis)) return false;
        activeModelPartAxis = movementAxis;
        draggingModelPartAxis = true;
        // Turns off preview orbit dragging, so the same mouse motion does not also rotate the
        // view.
        previewDragging = false;
        previewLastMousePosition = screenPosition;
        return true;
    }

    /// <summary>
    /// Applies one frame's mouse delta, in screen pixels, according to the gizmo mode and the axis
    /// chosen when the drag began.
    /// </summary>
    private void MoveSelectedModelPartAlongAxis(Vector2 delta)
    {
        if (selectedModelPartTransform == null || selectedModelPartTransform.parent == null || previewCamera == null) return;
        Vector3 movementAxis = activeModelPartAxis;

        if (modelPartGizmoMode == "ROTATE")
        {
            if (movementAxis.sqrMagnitude < 0.001f) return;
            // Gives up to ±25 degrees per call, e.g. dx 10, dy 0 gives 8 degrees. Rotating on the
            // left applies the turn about the axis in the parent frame, matching the gizmo.
            float angle = Mathf.Clamp((delta.x - delta.y) * 0.8f, -25f, 25f);
            selectedModelPartTransform.localRotation = Quaternion.AngleAxis(angle, movementAxis) * selectedModelPartTransform.localRotation;
            SyncTransformInspector();
            SyncModelPartGizmoPose();
            return;
        }

        if (modelPartGizmoMode == "SCALE")
        {
            Vector3 scale = selectedModelPartTransform.localScale;
            // Gives a factor between 0.8 and 1.2 per call, e.g. dx 10, dy 0 gives 1.1. A zero axis
            // scales uniformly; otherwise the axis's dominant component chooses the single scaled
            // axis.
            float factor = Mathf.Clamp(1f + (delta.x - delta.y) * 0.01f, 0.8f, 1.2f);
            if (movementAxis.sqrMagnitude < 0.001f) scale *= factor;
            else if (Mathf.Abs(movementAxis.x) > 0.5f) scale.x *= factor;
            else if (Mathf.Abs(movementAxis.y) > 0.5f) scale.y *= factor;
            else scale.z *= factor;
            scale.x = ClampUserScale(scale.x); scale.y = ClampUserScale(scale.y); scale.z = ClampUserScale(scale.z);
            selectedModelPartTransform.localScale = scale;
            SyncTransformInspector();
            return;
        }
        if (movementAxis.sqrMagnitude < 0.001f) return;
        Vector3 origin = selectedModelPartTransform.position;
        // Projects one unit of the axis, in parent space, onto the screen to find its screen
        // direction and how many pixels one unit covers.
        Vector3 tip = selectedModelPartTransform.parent.TransformPoint(selectedModelPartTransform.localPosition + movementAxis);
        Vector2 screenOrigin = WorldToPreviewScreenPoint(origin);
        Vector2 screenTip = WorldToPreviewScreenPoint(tip);
        Vector2 screenAxis = screenTip - screenOrigin;
        float pixelsPerUnit = screenAxis.magnitude;
        float distance;
        // For a local Z axis looking directly down the eye line, its screen tip can project onto the
        // part's own position. Horizontal drag is then used as the movement direction.
        if (pixelsPerUnit < 18f && Mathf.Abs(movementAxis.z) > 0.5f) distance = delta.x * 0.003f;
        else
        {
            if (pixelsPerUnit < 0.01f) return;
            // The dot with the unit screen axis gives pixels along the axis, and dividing again
            // converts them to units. For example, axis (100, 0) and delta (20, 5) give 20 / 100 =
            // 0.2.
            distance = Vector2.Dot(delta, screenAxis / pixelsPerUnit) / pixelsPerUnit;
        }
        // A degenerate projection can produce NaN or infinity; such a step is dropped instead of
        // corrupting localPosition.
        if (float.IsNaN(distance) || float.IsInfinity(distance)) return;
        selectedModelPartTransform.localPosition += movementAxis * distance;
        selectedTransformTarget = selectedModelPartTransform;
        SyncTransformInspector();
        if (modelPartGizmoRoot != null) { SyncModelPartGizmoPose(); }
    }

    /// <summary>
    /// Runs once until prefabCatalogScanned is cleared. Scene objects, the editor's own objects and
    /// anything holding a WeaponItem component are skipped.
    /// </summary>
    private void ScanPrefabCatalogs()
    {
        if (prefabCatalogScanned) return;
        cachedEffectPrefabCandidates.Clear();
        cachedExplosionPrefabCandidates.Clear();
        Dictionary<string, GameObject> byName = new Dictionary<string, GameObject>(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, GameObject> bursts = new Dictionary<string, GameObject>(StringComparer.OrdinalIgnoreCase);
        GameObject[] all = Resources.FindObjectsOfTypeAll<GameObject>();
        foreach (GameObject go in all)
        {
            if (go == null || go.scene.IsValid() || go.name.StartsWith("WeaponEditor", StringComparison.OrdinalIgnoreCase)) continue;
            if (GetComponentByTypeNameInChildren(go, "WeaponItem") != null) continue;
            bool isExplosion = GetComponentByTypeNameInChildren(go, "Explosion") != null;
            bool isSkill = IsSkillPrefab(go);
            // An object can land in both lists: in effects if it has a visual effect and is not a
            // skill, and in bursts if it is an explosion or a skill.
            if (HasVisualEffect(go) && !isSkill)
            {
                GameObject previous;
                // Names are unique without regard to case. The first object of a name is kept, and
                // it is replaced only when it has a parent and the new object is a root, so
                // top-level prefabs win over their children.
                if (!byName.TryGetValue(go.name, out previous) || (previous != null && previous.transform.parent != null && go.transform.parent == null)) byName[go.name] = go;
            }
            if (isExplosion || isSkill)
            {
                GameObject previousBurst;
                if (!bursts.TryGetValue(go.name, out previousBurst) || (previousBurst != null && previousBurst.transform.parent != null && go.transform.parent == null)) bursts[go.name] = go;
            }
        }
        cachedEffectPrefabCandidates.AddRange(byName.Values);
        cachedExplosionPrefabCandidates.AddRange(bursts.Values);
        // Sorts case-insensitively by name, treating null entries as empty names.
        Comparison<GameObject> sortByName = delegate(GameObject a, GameObject b) { return string.Compare(a != null ? a.name : string.Empty, b != null ? b.name : string.Empty, StringComparison.OrdinalIgnoreCase); };
        cachedEffectPrefabCandidates.Sort(sortByName); cachedExplosionPrefabCandidates.Sort(sortByName);
        prefabCatalogScanned = true;
        Logger.LogInfo("[PrefabPicker] Cached effects=" + cachedEffectPrefabCandidates.Count + ", skills/bursts=" + cachedExplosionPrefabCandidates.Count + ", Resources objects checked=" + all.Length + ".");
    }

    /// <summary>
    /// Runs once until projectileCatalogScanned is cleared. It uses the same skips and the same
    /// root-preferring name deduplication as the effect scan.
    /// </summary>
    private void ScanProjectileCatalog()
    {
        if (projectileCatalogScanned) return;
        cachedProjectilePrefabCandidates.Clear();
        // A real prefab asset usually has no scene. Scene objects are skipped so that only asset copies are listed.
        Dictionary<string, GameObject> byName = new Dictionary<string, GameObject>(StringComparer.OrdinalIgnoreCase);
        GameObject[] all = Resources.FindObjectsOfTypeAll<GameObject>();
        foreach (GameObject go in all)
        {
            if (go == null || go.scene.IsValid() || go.name.StartsWith("WeaponEditor", StringComparison.OrdinalIgnoreCase)) continue;
            if (GetComponentByTypeNameInChildren(go, "WeaponItem") != null) continue;
            // Only objects that IsProjectilePrefab accepts are listed.
            if (!IsProjectilePrefab(go)) continue;
            GameObject previous;
            if (!byName.TryGetValue(go.name, out previous) || (previous != null && previous.transform.parent != null && go.transform.parent == null)) byName[go.name] = go;
        }
        cachedProjectilePrefabCandidates.AddRange(byName.Values);
        cachedProjectilePrefabCandidates.Sort(delegate(GameObject a, GameObject b) { return string.Compare(a != null ? a.name : string.Empty, b != null ? b.name : string.Empty, StringComparison.OrdinalIgnoreCase); });
        projectileCatalogScanned = true;
        Logger.LogInfo("[ProjectilePicker] Cached " + cachedProjectilePrefabCandidates.Count + " projectile prefabs from " + all.Length + " loaded objects.");
    }
}
