using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;
using UnityEngine.UI;

public partial class WeaponEditor : BaseUnityPlugin
{
    private GameObject FindWeaponRoot(GameObject candidate)
    {
        for (Transform t = candidate != null ? candidate.transform : null; t != null; t = t.parent)
            if (GetComponentByTypeName(t.gameObject, "WeaponItem") != null) return t.gameObject;
        return candidate;
    }

    private string GetWeaponDisplayName(GameObject candidate)
    {
        if (candidate == null) return string.Empty;
        object entityName = GetMemberValue(GetMemberValue(GetComponentByTypeName(FindWeaponRoot(candidate), "WeaponItem"), "Entity"), "Name");
        return entityName != null && !string.IsNullOrEmpty(entityName.ToString()) ? entityName.ToString() : candidate.name;
    }

    private string GetWeaponDraftKey(GameObject source)
    {
        GameObject root = FindWeaponRoot(source);
        return root != null ? root.name : string.Empty;
    }

    private void ScheduleCurrentWeaponDraftSave()
    {
        if (weaponDraftSaveRoutine != null) StopCoroutine(weaponDraftSaveRoutine);
        weaponDraftSaveRoutine = StartCoroutine(SaveWeaponDraftAfterDelay());
    }

    private IEnumerator SaveWeaponDraftAfterDelay()
    {
        yield return new WaitForSecondsRealtime(0.5f);
        weaponDraftSaveRoutine = null;
        SaveCurrentWeaponDraftNow();
    }

    private void SaveCurrentWeaponDraftNow()
    {
        if (weaponDraftSaveRoutine != null) { StopCoroutine(weaponDraftSaveRoutine); weaponDraftSaveRoutine = null; }
        if (previewModel == null || selectedWeaponIndex < 0 || selectedWeaponIndex >= weaponCandidates.Count) return;
        string key = GetWeaponDraftKey(weaponCandidates[selectedWeaponIndex]);
        if (string.IsNullOrEmpty(key)) return;
        weaponDrafts[key] = new WeaponDraftRecord
        {
            key = key,
            settings = ReadSettingsFromInputs(),
            rootPositionOffset = previewRootPositionOffset,
            rootEulerAngles = previewModel.transform.localEulerAngles,
            rootLocalScale = previewModel.transform.localScale,
            hasRootTransform = true
        };
        WriteRecordLines(WeaponDraftsPath, weaponDrafts.Values, "drafts");
    }

    private void OpenWeaponBuilder()
    {
        throw new NotImplementedException("Editor window, weapon list, preview and drafts");
    }

    private void SelectWeaponCandidate(int index)
    {
        if (index < 0 || index >= weaponCandidates.Count) return;
        selectedSavedWeaponRecord = null;
        selectedWeaponIndex = index;
        ShowSelectedWeapon();
    }

    /// <summary>The preview copy is inert: scripts off (the settings marker stays), bodies kinematic, colliders off.</summary>
    private void PrepareModel(GameObject model)
    {
        if (model == null) return;
        foreach (MonoBehaviour behaviour in model.GetComponentsInChildren<MonoBehaviour>(true))
            if (behaviour != null && !(behaviour is WeaponEditorSettingsMarker)) behaviour.enabled = false;
        foreach (Rigidbody body in model.GetComponentsInChildren<Rigidbody>(true)) if (body != null) body.isKinematic = true;
        foreach (Collider collider in model.GetComponentsInChildren<Collider>(true)) if (collider != null) collider.enabled = false;
    }

    private void CreateOrResizePreviewTexture()
    {
        if (previewImage == null || previewCamera == null) return;
        Rect rect = previewImage.rectTransform.rect;
        int width = Mathf.Max(64, Mathf.RoundToInt(rect.width));
        int height = Mathf.Max(64, Mathf.RoundToInt(rect.height));
        if (previewTexture != null && previewTextureWidth == width && previewTextureHeight == height) return;
        if (previewTexture != null)
        {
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

    private void BuildSavedWeaponListRows(string search)
    {
        throw new NotImplementedException("Saving weapons");
    }

    private void AddFieldButton(RectTransform parent, string label, UnityEngine.Events.UnityAction action, Color normalColor, Color textColor, int fontSize)
    {
        throw new NotImplementedException("Effects, projectiles and battle");
    }

    private int FitButtonTextSize(string label, int maxCharacters)
    {
        throw new NotImplementedException("Effects, projectiles and battle");
    }

    private List<string> BuildPrefabPickerPaths(bool explosions)
    {
        throw new NotImplementedException("Effects, projectiles and battle");
    }

    private Transform FindChildRecursive(string path)
    {
        throw new NotImplementedException("Effects, projectiles and battle");
    }

    private IEnumerator ScanPrefabPickerRoot(Transform root, bool showExplosionPrefabs, string query, bool rootIntentedForExplosion, HashSet<string> seen)
    {
        throw new NotImplementedException("Effects, projectiles and battle");
    }

    private bool MatchesPrefabPickerQuery(GameObject prefab, string query)
    {
        throw new NotImplementedException("Effects, projectiles and battle");
    }

    private string BuildStableTransformPath(Transform t)
    {
        throw new NotImplementedException("Effects, projectiles and battle");
    }

    private bool ShouldRestorePickerPrefab(string path, Transform t)
    {
        throw new NotImplementedException("Effects, projectiles and battle");
    }

    private IEnumerator BuildModelPartPickerRowsIncremental(int buildVersion)
    {
        throw new NotImplementedException("Model parts, gizmo, orbit and Color Lab");
    }
}
