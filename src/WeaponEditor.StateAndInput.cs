/*
 * Holds the weapon builder's session state, tears the builder down, and turns keyboard and mouse
 * input into preview rotation and gizmo drags. Update opens or closes the builder with F7 and
 * closes it on Escape. While the builder is open, Update resizes the preview texture and then runs
 * the drag handler every frame. The drag handler tells left presses on a gizmo axis apart from
 * presses that orbit the stage, and it ignores presses over interactive UI found by an
 * event-system raycast. Closing saves the draft first, stops the coroutines, destroys the preview
 * objects and the canvas, and nulls the UI references so the next open rebuilds them.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public partial class WeaponEditor : BaseUnityPlugin
{
    private readonly HashSet<string> registeredSavedWeaponKeys = new HashSet<string>();
    /// <summary>
    /// Drafts are keyed case-insensitively, so two keys that differ only in letter case share one
    /// draft.
    /// </summary>
    private readonly Dictionary<string, WeaponDraftRecord> weaponDrafts = new Dictionary<string, WeaponDraftRecord>(StringComparer.OrdinalIgnoreCase);
    private readonly List<Button> weaponListButtons = new List<Button>();
    private readonly List<ColorPartChoice> colorPartChoices = new List<ColorPartChoice>();
    /// <summary>
    /// -1 means no color part is selected. CloseWeaponBuilder sets it back to -1 whenever it
    /// destroys the color picker.
    /// </summary>
    private int selectedColorPartIndex = -1;
    private int selectedPaletteIndex = -1;
    private Color selectedBaseColor = Color.white;
    /// <summary>
    /// A brightness of 1 is the neutral starting value for the main color picker. The effect and
    /// projectile pickers below keep their own colors, brightness and palette selections.
    /// </summary>
    private float selectedColorBrightness = 1.00f;
    private readonly List<Color> colorPaletteColors = new List<Color>();
    private readonly List<Button> colorPaletteButtons = new List<Button>();
    private readonly List<WeaponEditorPartColor> workingPartColors = new List<WeaponEditorPartColor>();
    private readonly List<WeaponEditorPartVisibility> workingPartVisibilities = new List<WeaponEditorPartVisibility>();
    private readonly Dictionary<Renderer, bool> invisibleOriginalRendererStates = new Dictionary<Renderer, bool>();
    private string pendingDeleteRecordKey = String.Empty;

    /// <summary>
    /// The settings panel starts on the "STATS" tab.
    /// </summary>
    private string currentSettingsTab = "STATS";
    private Color selectedEffectBaseColor = Color.white;
    private float selectedEffectBrightness = 1.00f;
    private readonly List<Color> effectPaletteColors = new List<Color>();
    private readonly List<Button> effectPaletteButtons = new List<Button>();
    private int selectedEffectPaletteIndex = -1;
    private Color selectedProjectileBaseColor = Color.white;
    private float selectedProjectileBrightness = 1.00f;
    private readonly List<Color> projectilePaletteColors = new List<Color>();
    private readonly List<Button> projectilePaletteButtons = new List<Button>();
    private int selectedProjectilePaletteIndex = -1;
    /// <summary>
    /// Weapon and effect scales default to 1, which leaves the size unchanged.
    /// </summary>
    private float customWeaponScale = 1f;
    private float customEffectScale  = 1f;
    private float previewFitScale = 1f;
    private Vector3 previewFitCenter = Vector3.zero;
    private Vector3 previewRootPositionOffset = Vector3.zero;
    // Projectile picker state
    private readonly List<GameObject> projectilePickerCandidates = new List<GameObject>();
    private readonly List<GameObject> cachedProjectilePrefabCandidates = new List<GameObject>();
    // Prefab picker (shared by effect + explosion replacements)
    private readonly List<GameObject> prefabPickerCandidates = new List<GameObject>();
    private readonly List<GameObject> cachedEffectPrefabCandidates = new List<GameObject>();
    private readonly List<GameObject> cachedExplosionPrefabCandidates = new List<GameObject>();

    private readonly List<GameObject> modelPartCandidates = new List<GameObject>();
    /// <summary>
    /// Prefab lookups by name ignore letter case, as do the key and missing-name sets below.
    /// </summary>
    private readonly Dictionary<string, GameObject> modelPartPrefabCache = new Dictionary<string, GameObject>(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<int, string> modelPartCandidateLabels = new Dictionary<int, string>();
    private readonly Dictionary<int, string> modelPartCandidateSearchTerms = new Dictionary<int, string>();
    private readonly HashSet<string> modelPartVisualKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> missingModelPartPrefabNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    private readonly List<WeaponEditorModelPart> workingModelParts = new List<WeaponEditorModelPart>();
    private readonly List<Button> transformExplorerButtons = new List<Button>();
    private readonly List<InputField> transformPositionFields = new List<InputField>();
    private readonly List<InputField> transformRotationFields = new List<InputField>();
    private readonly List<InputField> transformScaleFields = new List<InputField>();

    /// <summary>
    /// Maps each gizmo handle collider to the axis vector it drags along. activeModelPartAxis is
    /// zero whenever no axis drag is running, and it is cleared on left-button release and on
    /// close.
    /// </summary>
    private readonly Dictionary<Collider, Vector3> modelPartGizmoAxes = new Dictionary<Collider, Vector3>();
    private Vector3 activeModelPartAxis = Vector3.zero;
    /// <summary>
    /// The gizmo starts in "MOVE" mode.
    /// </summary>
    private string modelPartGizmoMode = "MOVE";

    // Loaded weapon candidates

    private readonly List<GameObject> weaponCandidates = new List<GameObject>();

    private readonly Dictionary<int, string> weaponDisplayNameCache = new Dictionary<int, string>();

    private readonly List<int> visibleWeaponCandidateIndices = new List<int>();

    // Cache type lookup
    private readonly Dictionary<string, Type> cachedTypes = new Dictionary<string, Type>();

    // Loaded saved weapons

    private readonly List<SavedWeaponRecord> savedWeapons = new List<SavedWeaponRecord>();

    private readonly List<WeaponSettingsPreset> settingsPresets = new List<WeaponSettingsPreset>();

    // Current weapon candidate in preview
    private int selectedWeaponIndex = -1;

    // Currently visible saved weapon records
    private readonly List<string> visibleSavedWeaponKeys = new List<string>();

    /// <summary>
    /// Shader property names treated as material color slots. The array is static, so every
    /// instance shares one copy.
    /// </summary>
    private static readonly string[] MaterialColorPropertyNames = new string[]
    {
        "_Color", "_BaseColor", "_TintColor", "_MainColor", "_CoreColor", "_AddColor", "_MultiplyColor",
        "_Color1", "_Color2", "_ColorA", "_ColorB", "_ParticleColor", "_OutlineColor", "_RimColor",
        "_SpecColor", "_EmissionColor"
    };

    /// <summary>
    /// Tears the builder down in an order that matters. The draft is saved first, while the preview
    /// and fields it may read still exist. Pickers close only if their backdrops exist. Coroutines
    /// are stopped before the canvas they fill is destroyed, and the canvas itself goes last.
    /// </summary>
    private void CloseWeaponBuilder()
    {
        SaveCurrentWeaponDraftNow();

        if (effectColorPickerBackdrop != null) CloseEffectColorPicker();
        if (projectileColorPickerBackdrop != null) CloseProjectileColorPicker();
        if (projectilePickerBackdrop != null) CloseProjectilePicker();
        if (prefabPickerBackdrop != null) ClosePrefabPicker();
        if (modelPartPickerBackdrop != null) CloseModelPartPicker();
        // Stops the routine that adds picker rows, so it does not keep writing into UI that is
        // about to be destroyed. The same applies to the list and picker build routines below.
        if (modelPartPickerRowsRoutine != null) { StopCoroutine(modelPartPickerRowsRoutine); modelPartPickerRowsRoutine = null; }

        if (weaponListBuildRoutine != null)
        {
            StopCoroutine(weaponListBuildRoutine);
            weaponListBuildRoutine = null;
        }

        if (prefabPickerBuildRoutine != null) { StopCoroutine(prefabPickerBuildRoutine); prefabPickerBuildRoutine = null; }
        if (projectilePickerBuildRoutine != null) { StopCoroutine(projectilePickerBuildRoutine); projectilePickerBuildRoutine = null; }
        DestroyModelPartGizmo();

        // Destroying the backdrop also removes its child panel and scroll content. The matching
        // references are nulled, the part choices are cleared and the selection is reset, so a
        // reopened picker starts empty.
        if (colorPickerBackdrop != null) { Destroy(colorPickerBackdrop); colorPickerBackdrop = null; colorPickerPanel = null; colorPickerPartsContent = null; colorPickerPartsContentRect = null; colorPickerPartsScroll = null; colorPartChoices.Clear(); selectedColorPartIndex = -1; }

        if (previewModel != null)
        {
            Destroy(previewModel);
            previewModel = null;
        }

        if (previewStage != null)
        {
            Destroy(previewStage);
            previewStage = null;
        }

        if (previewCameraObject != null)
        {
            Destroy(previewCameraObject);
            previewCameraObject = null;
        }
        if (previewLightObject != null) { Destroy(previewLightObject); previewLightObject = null; }

        // The GPU buffer is released only if it was created, and then the texture asset itself is
        // destroyed.
        if (previewTexture != null)
        {
            if (previewTexture.IsCreated()) previewTexture.Release();
            Destroy(previewTexture);
            previewTexture = null;
        }

        // Zeroed sizes mean the next open starts with no recorded texture size.
        previewTextureWidth = 0;
        previewTextureHeight = 0;
        previewCamera = null;
        previewImage = null;

        // These references point into the canvas destroyed below, so they are cleared to keep
        // stale objects out of later use.
        statusText = null;
        selectedModelText = null;
        weaponListButtons.Clear();
        weaponListContent = null;
        weaponListContentRect = null;
        weaponListScroll = null;
        weaponListScrollbar = null;
        saveWeaponNameInput = null;
        colorHexInput = null;
        colorPaletteContainer = null; colorPaletteContainerRect = null;
        colorBrightnessSlider = null; colorBrightnessValueText = null;
        colorPaletteColors.Clear(); colorPaletteButtons.Clear();
        colorPickerSwatch = null; colorPickerHexText = null; colorPickerPartText = null;
        damageInput = null;
        cooldownInput = null;
        meleeForceInput = null;
        projectileDamageInput = null;
        projectileSpeedInput = null;
        projectileGravityInput = null;
        projectileDragInput = null;
        replacementEffectInput = null;
        replacementExplosionInput = null;
        effectColorHexInput = null;
        transformInspectorPanel = null;
        transformPositionFields.Clear();
        transformRotationFields.Clear();
        transformScaleFields.Clear();

        // Update treats a null editorCanvas as "builder closed", so clearing it makes the next F7
        // press open the builder.
        if (editorCanvas != null)
        {
            Destroy(editorCanvas);
            editorCanvas = null;
        }

        // Drag flags are reset so a drag in progress at close time does not carry into the next
        // session.
        previewDragging = false;
        draggingModelPartAxis = false;
        activeModelPartAxis = Vector3.zero;
        workingModelParts.Clear();
        selectedModelPartTransform = null;
        selectedSavedWeaponRecord = null;
    }

    /// <summary>
    /// Runs once per frame. F7 toggles the builder and Escape only closes it. Either key returns at
    /// once, so the frame that opens or closes the builder does no resizing or drag handling.
    /// </summary>
    private void Update()
    {
        // Builder opens/closes from F7.
        if (Input.GetKeyDown(KeyCode.F7))
        {
            if (editorCanvas == null) OpenWeaponBuilder();
            else CloseWeaponBuilder();
            return;
        }

        // Escape closes the builder.
        if (editorCanvas != null && Input.GetKeyDown(KeyCode.Escape))
        {
            CloseWeaponBuilder();
            return;
        }

        // The preview texture is checked for a size change only while the builder is open and has
        // a camera.
        if (editorCanvas != null && previewCamera != null)
            CreateOrResizePreviewTexture();

        // Called even when the builder is closed. The handler clears its own drag flags in that
        // case.
        HandlePreviewMouseDrag();
    }

    /// <summary>
    /// Raycasts every UI element under the mouse. Hits on the preview image or its children are
    /// skipped. It returns true at the first hit that sits inside a Button, InputField, Slider,
    /// Scrollbar or ScrollRect, or that is itself a raycast-target Graphic. With no EventSystem it
    /// returns false, so presses over the preview are never blocked.
    /// </summary>
    private bool IsPointerOverBlockingUiControl()
    {
        if (EventSystem.current == null)
            return false;

        PointerEventData pointerData = new PointerEventData(EventSystem.current);
        pointerData.position = Input.mousePosition;

        List<RaycastResult> results = new List<RaycastResult>();
        EventSystem.current.RaycastAll(pointerData, results);

        for (int i = 0; i < results.Count; i++)
        {
            GameObject hit = results[i].gameObject;
            if (hit == null)
                continue;

            // The preview image is itself a raycast-target Graphic, so skipping it keeps the
            // preview from blocking drags on itself.
            if (previewImage != null && (hit.transform == previewImage.transform || hit.transform.IsChildOf(previewImage.transform)))
                continue;

            if (hit.GetComponentInParent<Button>() != null ||
                hit.GetComponentInParent<InputField>() != null ||
                 hit.GetComponentInParent<Slider>() != null ||
                 hit.GetComponentInParent<Scrollbar>() != null ||
                 hit.GetComponentInParent<ScrollRect>() != null)
                return true;

            // Any other raycast-target Graphic, such as a panel background lying over the preview,
            // also counts as blocking.
            Graphic graphic = hit.GetComponent<Graphic>();
            if (graphic != null && graphic.raycastTarget)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Left drag either moves the selected model part along a gizmo axis or orbits the stage. Right
    /// drag only orbits. The pointer delta is measured against previewLastMousePosition, which
    /// every press and drag frame updates.
    /// </summary>
    private void HandlePreviewMouseDrag()
    {
        // If any preview piece is missing, both drag flags are cleared so no drag survives a
        // partial teardown.
        if (editorCanvas == null || previewImage == null || previewModel == null || previewStage == null)
        {
            previewDragging = false;
            draggingModelPartAxis = false;
            return;
        }

        // Releasing the left button ends both kinds of drag. Part positions are captured and a
        // draft save is scheduled only after a gizmo drag, because orbiting does not change the
        // parts.
        if (Input.GetMouseButtonUp(0))
        {
            bool wasDraggingGizmo = draggingModelPartAxis;
            draggingModelPartAxis = false;
            activeModelPartAxis = Vector3.zero;
            previewDragging = false;
            if (wasDraggingGizmo) { CaptureModelPartsFromPreview(); ScheduleCurrentWeaponDraftSave(); }
        }
        // Releasing the right button ends only the orbit.
        if (Input.GetMouseButtonUp(1))
            previewDragging = false;

        // A left press over the preview, and not over blocking UI, first tries to grab a gizmo
        // axis. If no axis is hit, it falls back to orbiting.
        if (Input.GetMouseButtonDown(0))
        {
            bool overPreview = RectTransformUtility.RectangleContainsScreenPoint(previewImage.rectTransform, Input.mousePosition, null);
            bool overInteractiveUi = IsPointerOverBlockingUiControl();

            if (overPreview && !overInteractiveUi)
            {
                previewLastMousePosition = Input.mousePosition;
                if (!TryStartModelPartAxisDrag(Input.mousePosition))
                    previewDragging = true;
            }
        }

        // A right press over the preview always orbits and cancels any gizmo drag flag.
        if (Input.GetMouseButtonDown(1))
        {
            bool overPreview = RectTransformUtility.RectangleContainsScreenPoint(previewImage.rectTransform, Input.mousePosition, null);
            bool overInteractiveUi = IsPointerOverBlockingUiControl();

            if (overPreview && !overInteractiveUi)
            {
                previewLastMousePosition = Input.mousePosition;
                previewDragging = true;
                draggingModelPartAxis = false;
            }
        }

        // An axis drag takes priority over orbiting. The part moves by the screen-pixel delta
        // since the last frame.
        if (draggingModelPartAxis && Input.GetMouseButton(0))
        {
            Vector2 currentPositionForAxisDrag = Input.mousePosition;
            Vector2 deltaForAxisDrag = currentPositionForAxisDrag - previewLastMousePosition;
            previewLastMousePosition = currentPositionForAxisDrag;
            MoveSelectedModelPartAlongAxis(deltaForAxisDrag);
        }
        else if (previewDragging && (Input.GetMouseButton(0) || Input.GetMouseButton(1)))
        {
            Vector2 currentPosition = Input.mousePosition;
            Vector2 delta = currentPosition - previewLastMousePosition;
            previewLastMousePosition = currentPosition;

            // Yaw turns by 0.45 degrees and pitch by 0.35 degrees per pixel, with pitch clamped to
            // [-75, 75]. For example, a delta of (10, 20) adds 4.5 to yaw and subtracts 7 from
            // pitch. From a pitch of -70 that gives -77, which is clamped to -75.
            previewYaw += delta.x * 0.45f;
            previewPitch = Mathf.Clamp(previewPitch - delta.y * 0.35f, -75f, 75f);

            // The stage is rotated, not the model, and roll stays at 0.
            previewStage.transform.localRotation = Quaternion.Euler(previewPitch, previewYaw, 0f);

            // The gizmo is re-posed so it stays on the part after the stage rotates.
            if (modelPartGizmoRoot != null)
            {
                SyncModelPartGizmoPose();
            }
        }
    }

    #region Weapon settings serializable model
    /// <summary>
    /// Serializable settings saved with each weapon, preset and draft. Every field has a default,
    /// so a freshly built instance describes an unmodified weapon with schemaVersion 15.
    /// </summary>
    [Serializable]
    private class WeaponSettings
    {
        // ── Color ──────────────────────────────────────────────────────────
        public string colorHex = "FFFFFF";
        public bool applyGlobalColor = false;
        public List<WeaponEditorPartColor> partColors = new List<WeaponEditorPartColor>();
        public List<WeaponEditorPartVisibility> partVisibilities = new List<WeaponEditorPartVisibility>();
        public List<WeaponEditorModelPart> modelParts = new List<WeaponEditorModelPart>();

        // ── Weapon stats ───────────────────────────────────────────────────
        public float damage = 80f;
        /// <summary>
        /// Stat defaults: cooldown 1.0 and melee force 100. Melee force takes effect only when
        /// overrideMeleeForce is set.
        /// </summary>
        public float cooldown = 1.0f;
        public float meleeForce = 100f;
        public bool overrideMeleeForce = false;

        // ── Projectile ─────────────────────────────────────────────────────
        public float projectileDamage = 80f;
        public float projectileSpeed = 30f;
        public float projectileGravity = 15f;
        public float projectileDrag = 0f;
        public float projectileRange = 0f;
        public bool applyProjectileSettings = false;
        public string originalProjectileName = string.Empty;
        public string replacementProjectileName = string.Empty;
        public string projectileColorHex = "FFFFFF";
        public float projectileColorBrightness = 1f;
        public bool applyProjectileColor = false;
        public bool projectileModelInvisible = false;
        public bool projectileParticleInvisible = false;
        /// <summary>
        /// Defaults of one projectile at size 1.
        /// </summary>
        public int projectileCount = 1;
        public float projectileSize = 1f;

        // ── Effects ────────────────────────────────────────────────────────
        public string replacementEffectName = string.Empty;
        public string replacementExplosionName = string.Empty;
        public string effectColorHex = "FFFFFF";
        public float effectColorBrightness = 1f;
        public bool applyEffectColor = false;
        public bool effectModeAlways = false;
        public bool disableOriginalHitFx = false;
        public bool disableOriginalAbility = false;

        // ── Transform ──────────────────────────────────────────────────────
        public Vector3 rootPositionOffset = Vector3.zero;
        public Vector3 rootEulerAngles = Vector3.zero;
        /// <summary>
        /// Marks whether rootPositionOffset and rootEulerAngles were recorded.
        /// </summary>
        public bool hasRootTransform = false;

        // ── Misc flags ─────────────────────────────────────────────────────
        public int invisibleMode = 0;
        public float weaponScale = 1f;
        public float effectScale = 1f;
        /// <summary>
        /// New instances carry schema version 15.
        /// </summary>
        public int schemaVersion = 15;
    }
    #endregion

    /// <summary>
    /// One selectable color target. It names a renderer, that renderer's path, one material slot,
    /// and the shader color property on that slot.
    /// </summary>
    private class ColorPartChoice
    {
        public Renderer renderer;
        public string rendererPath;
        public int materialIndex;
        public string colorProperty;
        public string displayName;
    }

    /// <summary>
    /// Links a component's reflected field to the projectile GameObject it holds. Keeping the
    /// FieldInfo allows the field to be read or written again through reflection.
    /// </summary>
    private class ProjectileReference
    {
        public Component owner;
        public FieldInfo field;
        public GameObject projectile;
    }

    /// <summary>
    /// A named saved weapon. It holds a display name, a source name, two integer ids and its
    /// settings.
    /// </summary>
    [Serializable]
    private class SavedWeaponRecord
    {
        public string displayName;
        public string sourceName;
        public int id;
        public int modId;
        /// <summary>
        /// New records start with default settings rather than null. The same holds for presets and
        /// drafts.
        /// </summary>
        public WeaponSettings settings = new WeaponSettings();
    }

    [Serializable]
    private class WeaponSettingsPreset
    {
        public string name = string.Empty;
        public WeaponSettings settings = new WeaponSettings();
    }

    /// <summary>
    /// Unsaved edits for one key. The root transform is stored here alongside the settings, and
    /// rootLocalScale, which WeaponSettings lacks, defaults to one.
    /// </summary>
    [Serializable]
    private class WeaponDraftRecord
    {
        public string key = string.Empty;
        public WeaponSettings settings = new WeaponSettings();
        public Vector3 rootPositionOffset = Vector3.zero;
        public Vector3 rootEulerAngles = Vector3.zero;
        public Vector3 rootLocalScale = Vector3.one;
        public bool hasRootTransform = false;
    }
}
