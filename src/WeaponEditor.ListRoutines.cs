/*
 * Builds the two scrollable pick lists, projectile prefabs and weapons, with coroutines. Each
 * coroutine clears the old rows, keeps candidates whose names contain the search text in any case,
 * and adds up to a fixed cap of button rows, pausing a frame every 40 rows. It then sizes the
 * scroll content and scrolls to the top. Each routine sets its own routine field back to null
 * before every return, so a non-null field means a build is still running. Each row's click hands
 * the candidate's index in the source list to a selection method. Serializable classes for
 * per-part colour, visibility and transform settings follow.
 */
using BepInEx;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public partial class WeaponEditor : BaseUnityPlugin
{
 // rebuild the projectile picker rows, a batch per frame, filtered by name
 private IEnumerator BuildProjectilePickerListRoutine(string query)
 {
  // Waits in unscaled real time, so the rebuild still runs when the game's time scale is zero.
  yield return new WaitForSecondsRealtime(0.05f);
  // The picker may have been destroyed during the wait; Unity's null check is true for destroyed
  // objects.
  if (projectilePickerContent == null || projectilePickerContentRect == null)
  {
   projectilePickerBuildRoutine = null;
   yield break;
  }
  // Goes backwards because the children are indexed, and Destroy only takes effect at the end of
  // the frame.
  for (int i = projectilePickerContent.childCount - 1; i >= 0; i--)
   Destroy(projectilePickerContent.GetChild(i).gameObject);

  // A null query counts as empty, and an empty filter keeps every non-null candidate.
  string filter = (query ?? string.Empty).Trim();
  List<int> matches = new List<int>();
  for (int i = 0; i < projectilePickerCandidates.Count; i++)
  {
   GameObject candidate = projectilePickerCandidates[i];
   if (candidate == null) continue;
   // A case-insensitive substring test, so "rock" keeps a prefab named "RocketBig".
   if (filter.Length > 0 && candidate.name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0) continue;
   matches.Add(i);
  }

  // Only the first MaxVisiblePrefabRows matches become rows; the rest are only counted for the
  // hint.
  int shown = Math.Min(matches.Count, MaxVisiblePrefabRows);
  for (int row = 0; row < shown; row++)
  {
   // This is the index into projectilePickerCandidates, not the row number; it is declared inside
   // the loop so each click delegate captures its own value.
   int capturedIndex = matches[row];
   GameObject prefab = projectilePickerCandidates[capturedIndex];
   GameObject item = new GameObject("ProjectileChoice_" + row.ToString());
   item.transform.SetParent(projectilePickerContent, false);
   RectTransform itemRect = item.AddComponent<RectTransform>();
   itemRect.anchorMin = new Vector2(0f, 1f);
   itemRect.anchorMax = new Vector2(1f, 1f);
   itemRect.pivot = new Vector2(0.5f, 1f);
   // Rows are 30 high and 34 apart, leaving a 4-unit gap; row 2's top sits at -4 - 68 = -72.
   itemRect.anchoredPosition = new Vector2(0f, -4f - row * 34f);
   // With stretched horizontal anchors, -12 makes the row 12 units narrower than the content.
   itemRect.sizeDelta = new Vector2(-12f, 30f);
   Image background = item.AddComponent<Image>();
   // Alternates two shades by even and odd row.
   background.color = row % 2 == 0 ? new Color(0.125f, 0.15f, 0.19f, 1f) : new Color(0.1f, 0.125f, 0.16f, 1f);
   ApplyRoundedCorners(background);
   Button button = item.AddComponent<Button>();
   button.targetGraphic = background;
   ColorBlock colors = button.colors;
   colors.normalColor = background.color;
   colors.highlightedColor = new Color(0.12f, 0.16f, 0.21f, 1f);
   colors.pressedColor = new Color(0.075f, 0.19f, 0.285f, 1f);
   colors.selectedColor = new Color(0.075f, 0.19f, 0.285f, 1f);
   button.colors = colors;
   button.onClick.AddListener(delegate () { SelectProjectileFromPicker(capturedIndex); });
   Text label = CreateLabel(item.transform, "Name", prefab.name, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, 12, new Color(0.9f, 0.93f, 0.97f, 1f), TextAnchor.MiddleLeft);
   RectTransform labelRect = label.GetComponent<RectTransform>();
   labelRect.offsetMin = new Vector2(10f, 0f);
   labelRect.offsetMax = new Vector2(-8f, 0f);
   // Yields one frame after rows 39, 79 and so on to spread large lists across frames. The picker
   // can be torn down in that frame, hence the check that follows.
   if ((row + 1) % 40 == 0) yield return null;
   if (projectilePickerContent == null || projectilePickerContentRect == null)
   {
    projectilePickerBuildRoutine = null;
    yield break;
   }
  }

  // Height is rows times 34, plus 42 for the limit hint or 8 of padding. Ten of 25 matches gives
  // 340 + 42 = 382.
  projectilePickerContentRect.sizeDelta = new Vector2(0f, Math.Max(0, shown * 34 + (matches.Count > shown ? 42 : 8)));
  if (projectilePickerScroll != null) projectilePickerScroll.verticalNormalizedPosition = 1f;
  if (shown == 0)
  {
   CreateLabel(projectilePickerContent, "NoResults", "No matching projectile prefab was found", new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -15f), new Vector2(360f, 26f), 12, new Color(0.9f, 0.93f, 0.97f, 1f), TextAnchor.MiddleCenter);
   // With no rows, a fixed 40-unit height for the message replaces the value set above.
   projectilePickerContentRect.sizeDelta = new Vector2(0f, 40f);
  }
  else if (matches.Count > shown)
  {
   // Placed where the next row would start, directly under the last one.
   CreateLabel(projectilePickerContent, "PickerLimitHint", "Showing " + shown.ToString() + " of " + matches.Count.ToString() + " — refine the search", new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -4f - shown * 34f), new Vector2(430f, 28f), 11, new Color(0.66f, 0.71f, 0.78f, 1f), TextAnchor.MiddleCenter);
  }
  projectilePickerBuildRoutine = null;
 }

 // rebuild the weapon list rows, a batch per frame, filtered by display name or object name
 private IEnumerator BuildWeaponListRoutine()
 {
  yield return new WaitForSecondsRealtime(0.05f);
  if (editorCanvas == null || weaponListContent == null)
  {
   weaponListBuildRoutine = null;
   yield break;
  }
  for (int i = weaponListContent.childCount - 1; i >= 0; i--)
   Destroy(weaponListContent.GetChild(i).gameObject);
  // These lists are cleared with the rows so that entry i of each belongs to row i of the rebuilt
  // list.
  weaponListButtons.Clear();
  visibleWeaponCandidateIndices.Clear();
  visibleSavedWeaponKeys.Clear();

  string search = weaponSearchInput != null ? (weaponSearchInput.text ?? string.Empty).Trim() : string.Empty;
  // The saved-weapon list is built in one call within this frame, without batching.
  if (showingSavedWeaponList)
  {
   BuildSavedWeaponListRows(search);
   weaponListBuildRoutine = null;
   yield break;
  }

  List<int> matches = new List<int>();
  List<string> matchNames = new List<string>();
  for (int i = 0; i < weaponCandidates.Count; i++)
  {
   GameObject candidate = weaponCandidates[i];
   if (candidate == null) continue;
   // Display names are cached by instance ID, so GetWeaponDisplayName runs once per object across
   // rebuilds.
   int id = candidate.GetInstanceID();
   string displayName;
   if (!weaponDisplayNameCache.TryGetValue(id, out displayName))
   {
    displayName = GetWeaponDisplayName(candidate);
    weaponDisplayNameCache[id] = displayName;
   }
   // A weapon matches if either its display name or its object name contains the search text.
   if (!string.IsNullOrEmpty(search) && displayName.IndexOf(search, StringComparison.OrdinalIgnoreCase) < 0 && candidate.name.IndexOf(search, StringComparison.OrdinalIgnoreCase) < 0) continue;
   matches.Add(i);
   matchNames.Add(displayName);
  }

  int shown = Math.Min(matches.Count, MaxVisibleWeaponRows);
  for (int row = 0; row < shown; row++)
  {
   int index = matches[row];
   string displayName = matchNames[row];
   visibleWeaponCandidateIndices.Add(index);
   // The row keeps the candidate index, and the loop-local index gives each delegate its own copy.
   Button button = CreateWeaponListRow("WeaponItem_" + index.ToString(), displayName, row, delegate () { SelectWeaponCandidate(index); });
   weaponListButtons.Add(button);
   if ((row + 1) % 40 == 0) yield return null;
   if (editorCanvas == null || weaponListContent == null)
   {
    weaponListBuildRoutine = null;
    yield break;
   }
  }

  if (shown == 0)
  {
   // The wording depends on whether the list is empty or only filtered down to nothing.
   CreateWeaponListMessage(string.IsNullOrEmpty(search) ? "No weapons loaded" : "No matching weapons");
  }
  else if (matches.Count > shown)
  {
   GameObject hint = new GameObject("WeaponListLimitHint");
   hint.transform.SetParent(weaponListContent, false);
   RectTransform hintRect = hint.AddComponent<RectTransform>();
   hintRect.anchorMin = new Vector2(0.5f, 1f);
   hintRect.anchorMax = new Vector2(0.5f, 1f);
   hintRect.pivot = new Vector2(0.5f, 1f);
   // Sits where the next 47-unit row would begin.
   hintRect.anchoredPosition = new Vector2(0f, -5f - shown * 47f);
   hintRect.sizeDelta = new Vector2(360f, 34f);
   Text hintLabel = CreateLabel(hint.transform, "Message", "Showing " + shown.ToString() + " of " + matches.Count.ToString() + " — type more to filter", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, 11, new Color(0.66f, 0.71f, 0.78f, 1f), TextAnchor.MiddleCenter);
   if (hintLabel != null) hintLabel.color = new Color(0.66f, 0.71f, 0.78f, 1f);
  }
  if (weaponListContentRect != null)
  {
   // With no rows it is 58, enough for the message at -12 plus its 44 height. Twenty rows with
   // more hidden give 940 + 42 = 982.
   float contentHeight = shown == 0 ? 58f : shown * 47f + (matches.Count > shown ? 42f : 10f);
   weaponListContentRect.sizeDelta = new Vector2(0f, contentHeight);
  }
  if (weaponListScroll != null) weaponListScroll.verticalNormalizedPosition = 1f;
  // Runs after all rows and index lists exist, so the selection can be matched to them.
  UpdateWeaponListSelection();
  weaponListBuildRoutine = null;
 }

 // one list row, laid out by its row number; the saved-weapon list uses it too
 private Button CreateWeaponListRow(string objectName, string displayName, int row, UnityEngine.Events.UnityAction onClick)
 {
  // Parented to weaponListContent, which must exist; the candidate routine checks it first.
  GameObject item = new GameObject(objectName);
  item.transform.SetParent(weaponListContent, false);
  RectTransform itemRect = item.AddComponent<RectTransform>();
  itemRect.anchorMin = new Vector2(0f, 1f);
  itemRect.anchorMax = new Vector2(1f, 1f);
  itemRect.pivot = new Vector2(0.5f, 1f);
  // Rows are 42 high and 47 apart, so row 0 spans -5 to -47 and row 1 starts at -52.
  itemRect.anchoredPosition = new Vector2(0f, -5f - row * 47f);
  itemRect.sizeDelta = new Vector2(-10f, 42f);
  Image background = item.AddComponent<Image>();
  background.color = new Color(0.047f, 0.057f, 0.073f, 1f);
  ApplyRoundedCorners(background);
  Button button = item.AddComponent<Button>();
  button.targetGraphic = background;
  ColorBlock colors = button.colors;
  colors.normalColor = background.color;
  colors.highlightedColor = new Color(0.075f, 0.088f, 0.11f, 1f);
  colors.pressedColor = new Color(0.055f, 0.12f, 0.18f, 1f);
  colors.selectedColor = new Color(0.045f, 0.145f, 0.225f, 1f);
  button.colors = colors;
  Text label = CreateLabel(item.transform, "WeaponName", displayName, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, 14, new Color(0.9f, 0.93f, 0.97f, 1f), TextAnchor.MiddleLeft);
  RectTransform labelRect = label.GetComponent<RectTransform>();
  labelRect.offsetMin = new Vector2(12f, 0f);
  labelRect.offsetMax = new Vector2(-8f, 0f);
  // The caller's action is attached last, after the visuals are set up.
  button.onClick.AddListener(onClick);
  return button;
 }

 /// <summary>
 /// Adds a single centred message box near the top of the weapon list.
 /// </summary>
 private void CreateWeaponListMessage(string text)
 {
  GameObject message = new GameObject("NoWeaponSearchResults");
  message.transform.SetParent(weaponListContent, false);
  RectTransform messageRect = message.AddComponent<RectTransform>();
  messageRect.anchorMin = new Vector2(0.5f, 1f);
  messageRect.anchorMax = new Vector2(0.5f, 1f);
  messageRect.pivot = new Vector2(0.5f, 1f);
  messageRect.anchoredPosition = new Vector2(0f, -12f);
  messageRect.sizeDelta = new Vector2(230f, 44f);
  CreateLabel(message.transform, "Message", text, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, 12, new Color(0.62f, 0.67f, 0.75f), TextAnchor.MiddleCenter);
 }
}

/// <summary>
/// Public fields of a [Serializable] class can be saved by Unity's serializer and JsonUtility.
/// </summary>
[Serializable]
public class WeaponEditorPartColor
{
 public string rendererPath = string.Empty;
 public int materialIndex = 0;
 public string colorProperty = string.Empty;
 /// <summary>
 /// Defaults to hex FFFFFF with a brightness multiplier of 1.
 /// </summary>
 public string colorHex = "FFFFFF";
 public float brightnessMultiplier = 1f;
}

[Serializable]
public class WeaponEditorPartVisibility
{
 public string rendererPath = string.Empty;
 /// <summary>
 /// Both flags default to false.
 /// </summary>
 public bool modelInvisible = false;
 public bool particleInvisible = false;
}

[Serializable]
public class WeaponEditorModelPart
{
 public string sourceName = string.Empty;
 public Vector3 localPosition = Vector3.zero;
 public Vector3 localEulerAngles = Vector3.zero;
 /// <summary>
 /// Scale defaults to the identity (one), not zero, unlike position and rotation.
 /// </summary>
 public Vector3 localScale = Vector3.one;
}
