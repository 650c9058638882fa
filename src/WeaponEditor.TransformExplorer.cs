/*
 * Attaches copied weapon meshes to the preview weapon and builds two panels: a scrolling hierarchy
 * list and a numeric position/rotation/scale inspector. Added parts are direct children of
 * previewModel whose names start with "__WeaponEditorPart__". AttachModelPart, the list and the
 * delete button all identify parts by that prefix alone. Selection lives in two shared fields:
 * selectedTransformTarget is whatever the panels show, and selectedModelPartTransform is set only
 * when the target is a prefixed part. Attaching, clicking a row or changing the gizmo mode updates
 * those fields and then rebuilds the gizmo, the list and the inspector text. Inspector fields
 * apply their values on end-edit, and SyncTransformInspector writes values back without raising
 * change events.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

public partial class WeaponEditor : BaseUnityPlugin
{
    /// <summary>
    /// Runs the guards, the part-limit check, the clone, an initial size fit and the selection in
    /// that order. If anything throws after the clone exists, the catch destroys the clone and
    /// clears the part selection and gizmo, so no half-built part stays selected.
    /// </summary>
    private void AttachModelPart(GameObject source)
    {
        if (previewModel == null)
        {
            UpdateStatus("Select a weapon before adding a model part");
            Logger.LogWarning("[ModelParts] Attach cancelled: previewModel is null.");
            return;
        }
        if (source == null)
        {
            UpdateStatus("The selected weapon mesh is no longer available. Press RESCAN.");
            Logger.LogWarning("[ModelParts] Attach cancelled: selected source is null or was unloaded.");
            return;
        }
        // Counts only direct children with the part prefix, so the limit check sees the same parts
        // the list shows.
        int attached = 0;
        for (int i = 0; i < previewModel.transform.childCount; i++)
        {
            Transform child = previewModel.transform.GetChild(i);
            if (child != null && child.name.StartsWith("__WeaponEditorPart__", StringComparison.Ordinal)) attached++;
        }
        // The check runs before the new part is added, so at most MaxAttachedModelParts parts can
        // exist after an attach.
        if (attached >= MaxAttachedModelParts)
        {
            UpdateStatus("Part limit reached (" + MaxAttachedModelParts + "). Remove parts before adding more.");
            Logger.LogWarning("[ModelParts] Attach blocked by safety limit: " + MaxAttachedModelParts + " attached parts.");
            return;
        }
        string sourceLabel = GetModelPartDisplayName(source);
        GameObject clone = null;
        try
        {
            MeshFilter sourceMeshFilter = source.GetComponent<MeshFilter>();
            SkinnedMeshRenderer sourceSkinned = source.GetComponent<SkinnedMeshRenderer>();
            Renderer sourceRenderer = source.GetComponent<Renderer>();
            Logger.LogInfo("[ModelParts] Attach start: " + sourceLabel + "; MeshFilter=" + (sourceMeshFilter != null) + "; SkinnedMeshRenderer=" + (sourceSkinned != null) + "; Renderer=" + (sourceRenderer != null) + ".");

            // Rejects the source if either the helper check fails or there is no Renderer to
            // measure bounds from later.
            if (!IsReusableMeshObject(source) || sourceRenderer == null)
            {
                UpdateStatus("Selected item has no usable renderer. Try another weapon part.");
                Logger.LogWarning("[ModelParts] Attach rejected: source no longer has a supported mesh/renderer: " + source.name);
                return;
            }
            string sourceAssetKey = GetModelPartAssetKey(source);
            // The prefix plus the asset key becomes the clone's name. RefreshTransformExplorer
            // later strips the prefix to build the row label. The clone starts at the parent's
            // origin with no rotation and keeps the source's local scale.
            clone = CreateStandaloneModelPart(source, previewModel.transform, "__WeaponEditorPart__" + sourceAssetKey, Vector3.zero, Vector3.zero, source.transform.localScale);
            if (clone == null)
            {
                UpdateStatus("Could not create a standalone mesh from " + sourceLabel);
                Logger.LogWarning("[ModelParts] CreateStandaloneModelPart returned null for " + source.name + "; MeshFilter=" + (sourceMeshFilter != null && sourceMeshFilter.sharedMesh != null) + "; SkinnedMeshRenderer=" + (sourceSkinned != null && sourceSkinned.sharedMesh != null) + ".");
                return;
            }
            Logger.LogDebug("[ModelParts] Standalone part created: " + clone.name + ".");
            // Passing true includes inactive children. The placeholder bounds are used only if no
            // renderer is found, and then maxSize falls back to 1.
            Renderer[] renderers = clone.GetComponentsInChildren<Renderer>(true);
            bool hasBounds = false;
            Bounds bounds = new Bounds(Vector3.zero, Vector3.one);
            foreach (Renderer r in renderers)
            {
                if (r == null) continue;
                if (!hasBounds) { bounds = r.bounds; hasBounds = true; }
                else bounds.Encapsulate(r.bounds);
            }
            // The largest world-space extent of the combined bounds is compared with the preview's
            // largest absolute lossyScale axis. parentScale has a floor of 0.001 so the factor
            // below never becomes zero.
            float maxSize = hasBounds ? Mathf.Max(bounds.size.x, Mathf.Max(bounds.size.y, bounds.size.z)) : 1f;
            float parentScale = Mathf.Max(0.001f, Mathf.Max(Mathf.Abs(previewModel.transform.lossyScale.x), Mathf.Max(Mathf.Abs(previewModel.transform.lossyScale.y), Mathf.Abs(previewModel.transform.lossyScale.z))));
            // Example: maxSize 2 and parentScale 1 give 0.6 × 1 / 2 = 0.3, so the local scale is
            // multiplied by 0.3. A tiny part with maxSize 0.01 would give 60, which the clamp cuts
            // to 5. Parts of 0.001 or smaller are left unscaled.
            if (maxSize > 0.001f) clone.transform.localScale *= Mathf.Clamp(0.6f * parentScale / maxSize, 0.05f, 5f); // conservative initial fit
            // Every descendant is moved to PreviewLayer too, not just the root.
            SetLayerRecursively(clone, PreviewLayer);
            // The new part becomes both the part selection and the inspector target before the
            // gizmo, list and inspector are rebuilt, so those rebuilds use it.
            selectedModelPartTransform = clone.transform;
            selectedTransformTarget = clone.transform;
            CaptureModelPartsFromPreview();
            RebuildModelPartGizmo();
            RefreshTransformExplorer();
            SyncTransformInspector();
            Logger.LogInfo("[ModelParts] Attach complete: " + sourceLabel + ".");
            // The draft save is scheduled after the part list has been captured from the preview.
            ScheduleCurrentWeaponDraftSave();
            CloseModelPartPicker();
            UpdateStatus("Added TABS weapon mesh: " + sourceLabel + " — drag X/Y/Z to position, then SAVE.");
        }
        catch (Exception ex)
        {
            // Destroy is deferred to the end of the frame. The selection and gizmo are cleared
            // here so nothing keeps pointing at the doomed clone.
            if (clone != null) UnityEngine.Object.Destroy(clone);
            selectedModelPartTransform = null;
            DestroyModelPartGizmo();
            Logger.LogWarning("[ModelParts] Attach failed for '" + sourceLabel + "': " + ex);
            UpdateStatus("Could not add this weapon mesh. See [ModelParts] Attach failed in BepInEx log.");
        }
    }

    /// <summary>
    /// Builds the nested scroll view: list frame, then ScrollRect, then a masked viewport, then a
    /// content object that stacks rows vertically. Only the RESET SELECTED button sits outside the
    /// scroll area.
    /// </summary>
    private void CreateTransformExplorer(Transform parent)
    {
        transformExplorerPanel = CreatePanel(parent, "TransformExplorerPanel", new Vector2(0.018f, 0.215f), new Vector2(0.255f, 0.615f), Vector2.zero, Vector2.zero, new Color(0.025f, 0.03f, 0.04f, 1f));
        CreateLabel(transformExplorerPanel.transform, "TransformExplorerTitle", "HIERARCHY / PARTS", new Vector2(0.5f, 0.955f), new Vector2(0.5f, 0.955f), Vector2.zero, new Vector2(245f, 23f), 12, new Color(0.92f, 0.95f, 1f), TextAnchor.MiddleCenter);
        GameObject listFrame = CreatePanel(transformExplorerPanel.transform, "TransformExplorerListFrame", new Vector2(0.035f, 0.135f), new Vector2(0.965f, 0.900f), Vector2.zero, Vector2.zero, new Color(0.10f,0.12f,0.15f,1f));
        // Inset 4 units on each side inside the list frame.
        GameObject scrollView = new GameObject("TransformExplorerScroll"); scrollView.transform.SetParent(listFrame.transform,false); RectTransform scrollRect=scrollView.AddComponent<RectTransform>(); scrollRect.anchorMin=Vector2.zero; scrollRect.anchorMax=Vector2.one; scrollRect.offsetMin=new Vector2(4f,4f); scrollRect.offsetMax=new Vector2(-4f,-4f);
        // Scrolls vertically only, and Clamped stops the list from being dragged past its ends.
        transformExplorerScroll = scrollView.AddComponent<ScrollRect>(); transformExplorerScroll.horizontal=false; transformExplorerScroll.vertical=true; transformExplorerScroll.movementType=ScrollRect.MovementType.Clamped; transformExplorerScroll.scrollSensitivity=28f;
        // The viewport image is a raycast target so drags over empty list space still reach the
        // ScrollRect. RectMask2D clips rows that scroll outside the viewport.
        GameObject viewport = new GameObject("Viewport"); viewport.transform.SetParent(scrollView.transform,false); RectTransform viewportRect=viewport.AddComponent<RectTransform>(); viewportRect.anchorMin=Vector2.zero; viewportRect.anchorMax=Vector2.one; viewportRect.offsetMin=Vector2.zero; viewportRect.offsetMax=Vector2.zero; Image viewImage=viewport.AddComponent<Image>(); viewImage.color=new Color(0.08f,0.09f,0.11f,1f); viewImage.raycastTarget=true; viewport.AddComponent<RectMask2D>(); transformExplorerScroll.viewport=viewportRect;
        // Anchored and pivoted at the top edge, so the content grows downward as rows are added.
        GameObject container = new GameObject("Content"); container.transform.SetParent(viewport.transform,false); transformExplorerContentRect=container.AddComponent<RectTransform>(); transformExplorerContentRect.anchorMin=new Vector2(0f,1f); transformExplorerContentRect.anchorMax=new Vector2(1f,1f); transformExplorerContentRect.pivot=new Vector2(0.5f,1f); transformExplorerContentRect.anchoredPosition=Vector2.zero; transformExplorerContentRect.sizeDelta=Vector2.zero;
        // The layout sets row widths but not heights. Each row's 27-unit height comes from the
        // LayoutElement added in AddTransformExplorerRow.
        VerticalLayoutGroup layout = container.AddComponent<VerticalLayoutGroup>(); layout.childAlignment=TextAnchor.UpperCenter; layout.spacing=3f; layout.padding=new RectOffset(3,3,3,3); layout.childControlWidth=true; layout.childControlHeight=false; layout.childForceExpandWidth=true; layout.childForceExpandHeight=false;
        // The content height follows the rows' preferred heights, and that height sets the scroll
        // range.
        ContentSizeFitter fit = container.AddComponent<ContentSizeFitter>(); fit.horizontalFit=ContentSizeFitter.FitMode.Unconstrained; fit.verticalFit=ContentSizeFitter.FitMode.PreferredSize;
        transformExplorerContent=container.transform; transformExplorerScroll.content=transformExplorerContentRect;
        // These lists are refilled by CreateTransformInspectorRow, so this method must run before
        // CreateTransformInspector or the inspector fields would be dropped from them.
        transformPositionFields.Clear(); transformRotationFields.Clear(); transformScaleFields.Clear();
        CreateButton(transformExplorerPanel.transform, "TransformReset", "RESET SELECTED", new Vector2(0.5f,0.055f), new Vector2(132f,22f), ResetSelectedTransform, new Color(0.92f,0.95f,1f), new Color(0.12f,0.18f,0.25f));
        RefreshTransformExplorer();
    }

    /// <summary>
    /// Creates a DELETE button that stays disabled until a part is selected, an APPLY button, and
    /// colored X/Y/Z headers over three rows of three numeric fields.
    /// </summary>
    private void CreateTransformInspector(Transform parent)
    {
        transformInspectorPanel = CreatePanel(parent, "TransformInspectorPanel", new Vector2(0.325f, 0.645f), new Vector2(0.535f, 0.925f), Vector2.zero, Vector2.zero, new Color(0.010f,0.016f,0.025f,0.96f));
        CreateLabel(transformInspectorPanel.transform, "TransformInspectorTitle", "TRANSFORM", new Vector2(0.04f,0.900f), new Vector2(0.30f,0.99f), Vector2.zero,Vector2.zero,11,new Color(0.90f,0.94f,0.99f,1f),TextAnchor.MiddleLeft);
        CreateButton(transformInspectorPanel.transform, "TransformDeletePart", "DELETE", new Vector2(0.59f,0.910f), new Vector2(78f,21f), RemoveSelectedModelPart, new Color(0.30f,0.075f,0.085f,1f), new Color(1f,0.88f,0.88f,1f));
        // CreateButton's result is not kept, so the DELETE button is looked up by name under the
        // panel.
        Transform deleteButtonTransform = transformInspectorPanel.transform.Find("TransformDeletePart");
        transformDeletePartButton = deleteButtonTransform != null ? deleteButtonTransform.GetComponent<Button>() : null;
        if (transformDeletePartButton != null) transformDeletePartButton.interactable = false;
        CreateButton(transformInspectorPanel.transform, "TransformApply", "APPLY", new Vector2(0.88f,0.910f), new Vector2(48f,19f), delegate { ApplyTransformInspectorValues(); UpdateStatus("Transform values applied"); }, new Color(0.12f,0.30f,0.43f,1f), Color.white);
        CreateLabel(transformInspectorPanel.transform,"TransformXHeader","X",new Vector2(0.43f,0.75f),new Vector2(0.43f,0.75f),Vector2.zero,new Vector2(15f,15f),9,new Color(0.89f,0.48f,0.46f,1f),TextAnchor.MiddleCenter);
        CreateLabel(transformInspectorPanel.transform,"TransformYHeader","Y",new Vector2(0.66f,0.75f),new Vector2(0.66f,0.75f),Vector2.zero,new Vector2(15f,15f),9,new Color(0.48f,0.83f,0.56f,1f),TextAnchor.MiddleCenter);
        CreateLabel(transformInspectorPanel.transform,"TransformZHeader","Z",new Vector2(0.89f,0.75f),new Vector2(0.89f,0.75f),Vector2.zero,new Vector2(15f,15f),9,new Color(0.48f,0.67f,1f,1f),TextAnchor.MiddleCenter);
        CreateTransformInspectorRow("Position",0.59f,transformPositionFields);
        CreateTransformInspectorRow("Rotation",0.38f,transformRotationFields);
        CreateTransformInspectorRow("Scale",0.17f,transformScaleFields);
        SyncTransformInspector();
    }

    /// <summary>
    /// Each of the three fields is placed at the x anchor of the matching X/Y/Z header and added to
    /// the given list in X, Y, Z order, which is the index order SyncTransformInspector uses.
    /// </summary>
    private void CreateTransformInspectorRow(string rowLabel, float y, List<InputField> fields)
    {
        CreateLabel(transformInspectorPanel.transform,"Transform"+rowLabel+"Label",rowLabel.ToUpperInvariant(),new Vector2(0.04f,y),new Vector2(0.26f,y),Vector2.zero,Vector2.zero,10,new Color(0.72f,0.79f,0.88f,1f),TextAnchor.MiddleLeft);
        float[] xs={0.43f,0.66f,0.89f};
        // Any row label other than Position or Rotation is shown as SCALE.
        string compactLabel = rowLabel=="Position"?"POS":rowLabel=="Rotation"?"ROT":"SCALE";
        // The label is created with the full row name and then looked up by that name to replace
        // its text with the short form.
        Transform labelTransform=transformInspectorPanel.transform.Find("Transform"+rowLabel+"Label");
        Text labelTextComponent=labelTransform!=null?labelTransform.GetComponent<Text>():null;
        if(labelTextComponent!=null)labelTextComponent.text=compactLabel;
        for(int i=0;i<3;i++)
        {
            string axis=i==0?"X":i==1?"Y":"Z";
            InputField field=CreateInputField(transformInspectorPanel.transform,"Transform"+rowLabel+axis,"0",new Vector2(xs[i],y),new Vector2(43f,20f));
            field.characterLimit=24; field.contentType=InputField.ContentType.DecimalNumber;
            // The edited text is ignored because ApplyTransformInspectorValues reads the fields
            // itself.
            field.onEndEdit.AddListener(delegate(string ignored){ ApplyTransformInspectorValues(); });
            fields.Add(field);
        }
    }

    private void SetModelPartGizmoMode(string mode)
    {
        // Unknown mode strings are ignored and leave the current mode, buttons and gizmo
        // unchanged.
        if(mode!="MOVE"&&mode!="ROTATE"&&mode!="SCALE") return;
        modelPartGizmoMode=mode;
        UpdateGizmoModeButtonStates();
        RebuildModelPartGizmo();
        UpdateStatus("Gizmo mode: "+mode+(selectedModelPartTransform==null?" — select an added mesh to edit":string.Empty));
    }

    private void UpdateGizmoModeButtonStates()
    {
        // The names and modes arrays pair by index. Find without a path searches only the direct
        // children of editorCanvas.
        string[] names={"GizmoModeMove","GizmoModeRotate","GizmoModeScale"}; string[] modes={"MOVE","ROTATE","SCALE"};
        for(int i=0;i<names.Length;i++)
        {
            Transform t=editorCanvas!=null?editorCanvas.transform.Find(names[i]):null;
            Button b=t!=null?t.GetComponent<Button>():null; Image image=t!=null?t.GetComponent<Image>():null;
            // The button for the active mode gets the blue color, and the others get the grey one.
            if(b!=null&&image!=null) image.color=modelPartGizmoMode==modes[i]?new Color(0.12f,0.37f,0.56f,1f):new Color(0.19f,0.225f,0.275f,1f);
        }
    }

    private void RefreshTransformExplorer()
    {
        if(transformExplorerContent==null)return;
        // Children are destroyed from the end backward. Destroy takes effect at the end of the
        // frame, so each old row is unparented first; otherwise Find below would return the old
        // row that has the same name as the new one.
        for(int i=transformExplorerContent.childCount-1;i>=0;i--){Transform old=transformExplorerContent.GetChild(i);old.SetParent(null,false);Destroy(old.gameObject);}
        // Clearing the list restarts row names at ExplorerRow_0, because AddTransformExplorerRow
        // builds each name from this count.
        transformExplorerButtons.Clear();
        // With no preview, the list shows only a placeholder label, and the inspector is synced so
        // it shows defaults.
        if(previewModel==null){CreateLabel(transformExplorerContent,"ExplorerEmpty","Select a weapon first",new Vector2(0.5f,0.5f),new Vector2(0.5f,0.5f),Vector2.zero,new Vector2(190f,28f),11,Color.white,TextAnchor.MiddleCenter);SyncTransformInspector();return;}
        // The weapon root always comes first. After it, only direct children with the part prefix
        // are listed, indented.
        AddTransformExplorerRow(previewModel.transform,"WEAPON  "+previewModel.name,true);
        for(int i=0;i<previewModel.transform.childCount;i++)
        {
            Transform child=previewModel.transform.GetChild(i); if(child==null)continue;
            // Example: a child named "__WeaponEditorPart__Blade" gets the label "  └ Blade".
            if(child.name.StartsWith("__WeaponEditorPart__",StringComparison.Ordinal))AddTransformExplorerRow(child,"  └ "+child.name.Substring("__WeaponEditorPart__".Length),false);
        }
        // A missing target falls back to the selected part first and the weapon root second.
        if(selectedTransformTarget==null){if(selectedModelPartTransform!=null)selectedTransformTarget=selectedModelPartTransform;else selectedTransformTarget=previewModel.transform;}
        SyncTransformInspector();
        // Forces the layout to rebuild now so the content height and scroll range match the new
        // rows in this frame.
        if(transformExplorerContentRect!=null)LayoutRebuilder.ForceRebuildLayoutImmediate(transformExplorerContentRect);
    }

    private void AddTransformExplorerRow(Transform target,string label,bool weaponRoot)
    {
        if(target==null||transformExplorerContent==null)return;
        string rowName="ExplorerRow_"+transformExplorerButtons.Count;
        string text=label;
        // Labels longer than 26 characters are cut to 23 characters plus "...", so a 30-character
        // label becomes 26.
        if(text.Length>26)text=text.Substring(0,23)+"...";
        Color normal=new Color(0.04f,0.05f,0.066f,1f);
        Color hover=new Color(0.07f,0.086f,0.112f,1f);
        Color pressed=new Color(0.055f,0.125f,0.185f,1f);
        Color selectedColor=new Color(0.045f,0.145f,0.225f,1f);
        // Selection is compared by reference against the current inspector target, and the match
        // drives the highlight colors below.
        bool selected=target==selectedTransformTarget;
        CreateButton(transformExplorerContent,rowName,text,new Vector2(0.5f,0.5f),new Vector2(250f,27f),delegate{SelectTransformTarget(target);},selected?selectedColor:normal,new Color(0.88f,0.91f,0.95f,1f));
        // The new button is found by its row name under the content object. If it is not found,
        // the row is not added to transformExplorerButtons.
        Transform rowTransform=transformExplorerContent.Find(rowName); Button button=rowTransform!=null?rowTransform.GetComponent<Button>():null;
        if(button==null)return;
        // Fixes each row at 27 units and adds a LayoutElement if the button lacks one, because the
        // vertical layout does not control child heights.
        LayoutElement element=button.GetComponent<LayoutElement>(); if(element==null) element=button.gameObject.AddComponent<LayoutElement>(); element.minHeight=27f; element.preferredHeight=27f; element.flexibleHeight=0f;
        transformExplorerButtons.Add(button);
        Image image=button.GetComponent<Image>();
        ColorBlock colors = button.colors;
        colors.normalColor=selected?selectedColor:normal;
        colors.highlightedColor=selected?new Color(0.070f,0.190f,0.275f,1f):hover;
        colors.pressedColor=pressed;
        colors.selectedColor=selectedColor;
        colors.disabledColor=new Color(0.025f,0.03f,0.04f,1f);
        button.colors=colors;
        if(image!=null)
        {
            image.color=selected?selectedColor:normal;
            ApplyRoundedCorners(image);
        }
    }

    /// <summary>
    /// Any transform can become the inspector target, but only a prefixed part becomes the part
    /// selection and gets a gizmo. Other targets destroy the gizmo. The list refresh redraws the
    /// highlight on the new row.
    /// </summary>
    private void SelectTransformTarget(Transform target)
    {
        if(target==null)return;
        selectedTransformTarget=target;
        selectedModelPartTransform=target.name.StartsWith("__WeaponEditorPart__",StringComparison.Ordinal)?target:null;
        UpdateTransformDeleteButtonState();
        if(selectedModelPartTransform!=null)RebuildModelPartGizmo(); else DestroyModelPartGizmo();
        RefreshTransformExplorer();
        RefreshInvisibleModeButtons();
        UpdateGizmoModeButtonStates();
        UpdateStatus("Selected: "+target.name);
    }

    private void UpdateTransformDeleteButtonState()
    {
        if(transformDeletePartButton==null)return;
        // Enabled only when the part selection exists and still carries the part prefix.
        transformDeletePartButton.interactable=selectedModelPartTransform!=null&&selectedModelPartTransform.name.StartsWith("__WeaponEditorPart__",StringComparison.Ordinal);
    }

    private void SyncTransformInspector()
    {
        // Falls back to the weapon root when nothing is selected.
        if(selectedTransformTarget==null&&previewModel!=null)selectedTransformTarget=previewModel.transform;
        Transform target=selectedTransformTarget;
        UpdateTransformDeleteButtonState();
        // The flag is true only while the field text is rewritten below.
        refreshingTransformInspector=true;
        // With no target, the fields show zeros for position and rotation and ones for scale.
        // Rotation comes from localEulerAngles, so an angle entered as -90 may read back as 270.
        Vector3 pos=target!=null?target.localPosition:Vector3.zero; Vector3 rot=target!=null?target.localEulerAngles:Vector3.zero; Vector3 scale=target!=null?target.localScale:Vector3.one;
        for(int i=0;i<3;i++)
        {
            // Focused fields are skipped so text being typed is not overwritten. "0.###" keeps up
            // to three decimals, so 1.23456 shows as "1.235" and 2 shows as "2". Scale keeps four
            // decimals.
            if(i<transformPositionFields.Count&&transformPositionFields[i]!=null&&!transformPositionFields[i].isFocused)transformPositionFields[i].SetTextWithoutNotify(pos[i].ToString("0.###",CultureInfo.InvariantCulture));
            if(i<transformRotationFields.Count&&transformRotationFields[i]!=null&&!transformRotationFields[i].isFocused)transformRotationFields[i].SetTextWithoutNotify(rot[i].ToString("0.###",CultureInfo.InvariantCulture));
            if(i<transformScaleFields.Count&&transformScaleFields[i]!=null&&!transformScaleFields[i].isFocused)transformScaleFields[i].SetTextWithoutNotify(scale[i].ToString("0.####",CultureInfo.InvariantCulture));
        }
        refreshingTransformInspector=false;
    }

    /// <summary>
    /// Returns the parsed value only for finite invariant-culture numbers. Otherwise it returns the
    /// fallback, so empty text or "NaN" leave the caller's value in place.
    /// </summary>
    private float ReadTransformField(InputField field,float fallback)
    {
        float parsed;
        if(field!=null&&float.TryParse(field.text,NumberStyles.Float,CultureInfo.InvariantCulture,out parsed)&&!float.IsNaN(parsed)&&!float.IsInfinity(parsed))return parsed;
        return fallback;
    }
}
