/*
 * Saves, lists, selects and deletes the editor's own saved weapons, which share the savedWeapons
 * list and the selectedSavedWeaponRecord field. Saving turns the typed name and the current
 * setting inputs into a record and rewrites the saved-weapons file. It then registers the record
 * in the game's weapon dictionary and rescans the catalog so the record shows in the list.
 * Selecting a row maps its record back to the registered game object in weaponCandidates. Deleting
 * needs two clicks within 3 seconds, then removes the record from the file, the dictionary and the
 * scene.
 */
using System;
using System.Collections;
using BepInEx;
using UnityEngine;
using UnityEngine.UI;

public partial class WeaponEditor : BaseUnityPlugin
{
    // The mod id under which the editor's own saved weapons are registered.
    private const int SavedWeaponModId = 4242;

    private void SaveCurrentWeapon()
    {
        // A preview must be shown and selectedWeaponIndex must point into weaponCandidates;
        // otherwise nothing is saved.
        if (previewModel == null || selectedWeaponIndex < 0 || selectedWeaponIndex >= weaponCandidates.Count) { UpdateStatus("Status: Select a weapon first"); return; }
        string displayName = saveWeaponNameInput != null ? saveWeaponNameInput.text.Trim() : string.Empty;
        if (string.IsNullOrEmpty(displayName)) { UpdateStatus("Status: Type a name for the saved weapon first"); return; }

        WeaponEditorSettingsMarker shownMarker = previewModel.GetComponent<WeaponEditorSettingsMarker>();
        // Prefers the sourceName stored on the preview's marker and falls back to the root object
        // name of the selected candidate.
        string sourceName = shownMarker != null && !string.IsNullOrEmpty(shownMarker.sourceName) ? shownMarker.sourceName : FindWeaponRoot(weaponCandidates[selectedWeaponIndex]).name;
        // The record being edited keeps its id; otherwise a record of that name is updated.
        SavedWeaponRecord record = selectedSavedWeaponRecord ?? savedWeapons.Find(r => string.Equals(r.displayName, displayName, StringComparison.OrdinalIgnoreCase));
        if (record == null)
        {
            // The limit applies only to new records, so an existing record can still be updated
            // when the list is full.
            if (savedWeapons.Count >= MaxSavedWeaponRecords) { UpdateStatus("Status: Saved weapon limit reached (" + MaxSavedWeaponRecords + "). Delete one before saving another."); return; }
            int nextId = 1;
            // The new id is one past the highest id in use, and at least 1: with ids 1 and 4
            // saved, the next is 5, and gaps left by deletes are not reused.
            foreach (SavedWeaponRecord saved in savedWeapons) nextId = Math.Max(nextId, saved.id + 1);
            record = new SavedWeaponRecord { modId = SavedWeaponModId, id = nextId };
            savedWeapons.Add(record);
        }
        record.displayName = displayName;
        record.sourceName = sourceName;
        record.settings = ReadSettingsFromInputs();
        // The whole list is written before registration is tried, so the record is kept on disk
        // even when registration fails.
        WriteRecordLines(SavedWeaponsPath, savedWeapons, "saved weapons");

        object database = GetLandfallContentDatabase();
        IDictionary weapons = GetWeaponDictionary(database);
        // If the weapon dictionary can't be found, registration is skipped and the status says the
        // weapon is saved but not registered.
        GameObject registered = weapons != null ? RegisterSavedWeapon(record, database, weapons) : null;
        ScanWeaponCatalog();
        RebuildWeaponList();
        UpdateStatus(registered != null ? "Saved and registered: " + displayName : "Saved, but not registered in the game yet: " + displayName);
    }

    private void BuildSavedWeaponListRows(string search)
    {
        int row = 0;
        foreach (SavedWeaponRecord record in savedWeapons)
        {
            // row counts only rows that match the search, so at most MaxVisibleWeaponRows matching
            // records are shown.
            if (row >= MaxVisibleWeaponRows) break;
            if (!string.IsNullOrEmpty(search) && record.displayName.IndexOf(search, StringComparison.OrdinalIgnoreCase) < 0) continue;
            SavedWeaponRecord captured = record;
            weaponListButtons.Add(CreateWeaponListRow("WeaponItem_Saved_" + row, record.displayName, row, delegate () { SelectSavedWeaponRecord(captured); }));
            // Each row's key is added alongside its button, in the same order.
            visibleSavedWeaponKeys.Add(GetSavedRecordKey(record));
            row++;
        }
        if (row == 0) CreateWeaponListMessage(string.IsNullOrEmpty(search) ? "No saved weapons" : "No matching saved weapons");
        // Each row takes 47 units plus 10 of padding: 3 rows give 151. With no rows, 58 leaves
        // room for the message.
        if (weaponListContentRect != null) weaponListContentRect.sizeDelta = new Vector2(0f, row == 0 ? 58f : row * 47f + 10f);
        if (weaponListScroll != null) weaponListScroll.verticalNormalizedPosition = 1f;
        UpdateWeaponListSelection();
    }

    private void SelectSavedWeaponRecord(SavedWeaponRecord record)
    {
        selectedSavedWeaponRecord = record;
        if (saveWeaponNameInput != null) saveWeaponNameInput.text = record.displayName;
        // If the registered object is not among the candidates, the catalog is rescanned once and
        // the lookup is retried.
        int index = weaponCandidates.IndexOf(FindRegisteredSavedWeaponObject(record));
        if (index < 0)
        {
            ScanWeaponCatalog();
            index = weaponCandidates.IndexOf(FindRegisteredSavedWeaponObject(record));
        }
        if (index < 0)
        {
            // The record stays selected even when it is not registered, so it can still be
            // re-saved or deleted.
            UpdateStatus("Status: " + record.displayName + " is not registered in the game yet");
            UpdateWeaponListSelection();
            return;
        }
        selectedWeaponIndex = index;
        ShowSelectedWeapon();
    }

    private void DeleteSelectedSavedWeapon()
    {
        SavedWeaponRecord record = selectedSavedWeaponRecord;
        if (record == null) { UpdateStatus("Status: Select a saved weapon to delete"); return; }
        string key = GetSavedRecordKey(record);
        // A first click, a click on a different record, or a click after the deadline only arms
        // the confirmation. realtimeSinceStartup is not affected by Time.timeScale.
        if (pendingDeleteRecordKey != key || Time.realtimeSinceStartup > pendingDeleteDeadline)
        {
            pendingDeleteRecordKey = key;
            pendingDeleteDeadline = Time.realtimeSinceStartup + 3f;
            UpdateStatus("Status: Click DELETE again within 3 seconds to delete " + record.displayName);
            return;
        }

        pendingDeleteRecordKey = string.Empty;
        GameObject registered = FindRegisteredSavedWeaponObject(record);
        savedWeapons.Remove(record);
        WriteRecordLines(SavedWeaponsPath, savedWeapons, "saved weapons");
        IDictionary weapons = GetWeaponDictionary(GetLandfallContentDatabase());
        // The game's dictionary entry is keyed by the id built from the record.
        if (weapons != null) weapons.Remove(CreateDatabaseId(record));
        registeredSavedWeaponKeys.Remove(key);
        if (registered != null) Destroy(registered);
        selectedSavedWeaponRecord = null;
        // The selection is reset because the candidate list is about to change. Clearing
        // weaponCatalogScanned keeps the old catalog from being taken as current.
        selectedWeaponIndex = -1;
        weaponCatalogScanned = false;
        RebuildWeaponList();
        UpdateStatus("Deleted saved weapon: " + record.displayName);
    }
}
