/*
 * Hosts a plugin's lifecycle and its runtime patches for ranged weapons. Awake publishes the
 * static Instance first, loads saved records, presets and drafts, and starts the coroutines that
 * install the projectile patch, create the menu button and register saved weapons. A scene load
 * closes the editor, clears every cached catalog and selection, and starts the button and
 * registration again. The static Harmony callbacks reach plugin state only through Instance. The
 * wind-up prefixes skip the game's methods for components that lack the fields they need. The
 * projectile postfix reads a WeaponEditorSettingsMarker above the firing component and applies
 * stats, appearance, shot FX, size and extra shots to each spawned projectile. Game types are
 * resolved by name through the cached FindType.
 */
using System;
using System.IO;
using System.Reflection;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using UnityEngine.EventSystems;
using HarmonyLib;

[BepInPlugin("test.weaponeditor.menu", "WeaponEditor", "1.4.0")]
public partial class WeaponEditor : BaseUnityPlugin
{
    // Bounds for user-chosen scales.
    private const float MinimumEditableScale = 0.0001f;
    private const float MaximumEditableScale = 1000000f;

    /// <summary>
    /// Static callbacks such as the Harmony prefixes and the postfix have no instance of their own,
    /// so they reach the plugin through this field. While it is null, the prefixes let the game's
    /// code run untouched.
    /// </summary>
    private static WeaponEditor Instance;
    private Harmony harmony;
    private static Sprite uiRoundedCornerSprite; // shared rounded-corner sprite for the editor UI
    private Coroutine savedWeaponRegistrationRoutine;
    private GameObject editorCanvas;
    private GameObject previewStage;
    private GameObject previewModel;
    private GameObject previewCameraObject;
    private GameObject previewLightObject;
    private Camera previewCamera;
    private RenderTexture previewTexture;
    private RawImage previewImage;
    private const int PreviewLayer = 30;
    private int previewTextureWidth;
    private int previewTextureHeight;
    private Text statusText;
    private Text selectedModelText;
    private ScrollRect weaponListScroll;
    private Scrollbar weaponListScrollbar;
    private Transform weaponListContent;
    private RectTransform weaponListContentRect;
    private Coroutine weaponListBuildRoutine;
    private InputField saveWeaponNameInput;
    private InputField weaponSearchInput;
    private InputField presetNameInput;
    private InputField colorHexInput;
    private GameObject colorPickerBackdrop;
    private GameObject colorPickerPanel;
    private Transform colorPickerPartsContent;
    private RectTransform colorPickerPartsContentRect;
    private ScrollRect colorPickerPartsScroll;
    private Transform colorPaletteContainer;
    private RectTransform colorPaletteContainerRect;
    private Slider colorBrightnessSlider;
    private Text colorBrightnessValueText;
    private Image colorPickerSwatch;
    private Text colorPickerHexText;
    private Text colorPickerPartText;
    private bool refreshingColorPicker;
    private bool overrideMeleeForce;
    private bool previewDragging;
    private Vector2 previewLastMousePosition;
    private float previewYaw;
    private float previewPitch;
    // Shared colour palette sprite; destroyed when the plugin unloads.
    private static Sprite colorPaletteHexSprite;
    private static Texture2D colorPaletteHexTexture;
    private bool applyGlobalColor;
    private InputField damageInput;
    private InputField cooldownInput;
    private InputField meleeForceInput;
    private InputField projectileDamageInput;
    private InputField projectileSpeedInput;
    private InputField projectileGravityInput;
    private InputField projectileDragInput;
    private InputField projectileRangeInput;
    private InputField gripPositionXInput;
    private InputField gripPositionYInput;
    private InputField gripPositionZInput;
    private InputField gripRotationXInput;
    private InputField gripRotationYInput;
    private InputField gripRotationZInput;
    private bool disableOriginalHitFx;
    private bool disableOriginalAbility;
    private float pendingDeleteDeadline;
    private InputField projectileCountInput;
    private InputField projectileSizeInput;
    private InputField replacementEffectInput;
    private InputField replacementExplosionInput;
    private InputField replacementProjectileInput;
    private Text projectileColorSummaryText;
    private bool applyProjectileSettings;
    private bool applyProjectileColor;
    private bool projectileModelInvisible;
    private bool projectileParticleInvisible;
    private GameObject projectileColorPickerBackdrop;
    private Slider projectileBrightnessSlider;
    private Text projectileBrightnessValueText;
    private Image projectileColorSwatch;
    private Text projectileColorHexLabel;
    private GameObject projectilePickerBackdrop;
    private Transform projectilePickerContent;
    private RectTransform projectilePickerContentRect;
    private ScrollRect projectilePickerScroll;
    private InputField projectilePickerSearchInput;
    private Coroutine projectilePickerBuildRoutine;
    private bool projectileCatalogScanned;
    private Slider weaponScaleSlider;
    private Slider effectScaleSlider;
    private InputField weaponScaleValueInput;
    private InputField effectScaleValueInput;
    private bool updatingScaleControls;
    private GameObject prefabPickerBackdrop;
    private Transform prefabPickerContent;
    private RectTransform prefabPickerContentRect;
    private ScrollRect prefabPickerScroll;
    private InputField prefabPickerSearchInput;
    private bool prefabPickerShowsExplosions;
    private Coroutine prefabPickerBuildRoutine;
    private bool prefabCatalogScanned;
    private bool weaponCatalogScanned;
    private GameObject modelPartPickerBackdrop;
    private Transform modelPartPickerContent;
    private RectTransform modelPartPickerContentRect;
    private ScrollRect modelPartPickerScroll;
    private InputField modelPartPickerSearchInput;
    private Text modelPartPickerCountLabel;
    private bool modelPartCatalogScanned;
    private Transform selectedModelPartTransform;
    private Transform selectedTransformTarget;
    private GameObject transformExplorerPanel;
    private Transform transformExplorerContent;
    private RectTransform transformExplorerContentRect;
    private ScrollRect transformExplorerScroll;
    private GameObject transformInspectorPanel;
    private Button transformDeletePartButton;
    private bool refreshingTransformInspector;
    private const int MaxModelPartCandidates = 6000;
    private const int MaxVisibleModelPartRows = 2000;
    private const int MaxVisibleWeaponRows = 2000;
    private const int MaxVisiblePrefabRows = 2000;
    private const int MaxAttachedModelParts = 80;
    private const int MaxSavedWeaponRecords = 150;
    private Coroutine modelPartPickerRowsRoutine;
    private int modelPartPickerBuildVersion;
    private GameObject modelPartGizmoRoot;
    private bool draggingModelPartAxis;
    private Coroutine weaponDraftSaveRoutine;
    /// <summary>
    /// Rebuilt on every read from the BepInEx config folder, so each of the three data files always
    /// sits next to the plugin's other configuration.
    /// </summary>
    private string SavedWeaponsPath { get { return Path.Combine(Paths.ConfigPath, "WeaponEditorSavedWeapons.txt"); } }
    private string SavedPresetsPath { get { return Path.Combine(Paths.ConfigPath, "WeaponEditorPresets.txt"); } }
    private string WeaponDraftsPath { get { return Path.Combine(Paths.ConfigPath, "WeaponEditorDrafts.txt"); } }
    private SavedWeaponRecord selectedSavedWeaponRecord;
    private bool showingSavedWeaponList;
    private bool applyEffectColor;
    private bool effectModeAlways;
    private int currentInvisibleMode;
    private InputField effectColorHexInput;
    private GameObject effectColorPickerBackdrop;
    private Slider effectHueSlider;
    private Slider effectSaturationSlider;
    private Slider effectBrightnessSlider;
    private Text effectBrightnessValueText;
    private Image effectColorSwatch;
    private Text effectColorHexLabel;
    private bool isPopulatingSettings;
    /// <summary>
    /// Set only after a successful patch, so InstallRangeWeaponWindUpGuard patches at most once. A
    /// failed attempt leaves it false, and a later call may try again.
    /// </summary>
    private bool rangeWindUpGuardInstalled;
    private const string MenuButtonName = "WeaponEditorButton";
    /// <summary>
    /// Instance is assigned before anything else because the coroutines started below and the
    /// static patch callbacks read it.
    /// </summary>
    private void Awake()
    {
        Instance = this;

        Logger.LogInfo("WeaponEditor 1.4.0 loaded (saved-weapon in-place editing and save, library visibility, saved selection and delete fixes, F7 in-battle editor toggle, model-part cleanup, ranged fixes).");
        // The projectile patch is installed by a coroutine instead of here, so it can wait until
        // the game types it needs can be found.
        StartCoroutine(InstallProjectilePatchWhenReady());

        // Paired with the unsubscribe in OnDestroy, so the handler never runs on a destroyed
        // plugin.
        SceneManager.sceneLoaded += OnSceneLoaded;
        // Saved records are loaded before StartSavedWeaponRegistration runs, so registration has
        // the records from disk to work on.
        LoadSavedWeaponRecords();
        LoadSavedPresets();
        LoadWeaponDrafts();

        StartCoroutine(TryCreateButton());
        StartSavedWeaponRegistration();
    }

    private void OnApplicationQuit()
    {
        // Writes the current draft at once instead of through the delayed draft-save coroutine,
        // because the process is about to end.
        SaveCurrentWeaponDraftNow();
    }

    private void OnDestroy()
    {
        SceneManager.sceneLoaded -= OnSceneLoaded;

        // The builder is closed before the shared palette assets are destroyed, while its Canvas
        // may still use them.
        CloseWeaponBuilder();

        // The generated colour palette is shared by every editor Canvas and is unloaded only with
        // the plugin. Release explicitly.
        if (colorPaletteHexSprite != null) Destroy(colorPaletteHexSprite);
        if (colorPaletteHexTexture != null) Destroy(colorPaletteHexTexture);
        // The statics are nulled after Destroy so no later plugin instance keeps references to
        // destroyed Unity objects.
        colorPaletteHexSprite = null;
        colorPaletteHexTexture = null;

        // Cleared only when it still points here, so a newer plugin instance that already set
        // itself is not wiped.
        if (Instance == this) Instance = null;
    }

    /// <summary>
    /// Finds the wind-up type by name and its Start and Update methods, public or not, then adds
    /// the two static prefixes below. The Update patch is required: if Update or its prefix is
    /// missing, nothing is patched. The Start patch is optional. Exceptions from Harmony are logged
    /// as warnings, not thrown.
    /// </summary>
    void InstallRangeWeaponWindUpGuard()
    {
        if (rangeWindUpGuardInstalled || harmony == null) return;
        Type windUpType = FindType("RangeWeaponWindUp");
        if (windUpType == null) return;

        MethodInfo start = windUpType.GetMethod("Start", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        MethodInfo update = windUpType.GetMethod("Update", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        // Both prefixes are looked up by their exact method names. If either is renamed, the
        // lookup returns null and the guard is skipped without any error.
        MethodInfo startPrefix = typeof(WeaponEditor).GetMethod("RangeWeaponWindUpStartPrefix", BindingFlags.Static | BindingFlags.NonPublic);
        MethodInfo updatePrefix = typeof(WeaponEditor).GetMethod("RangeWeaponWindUpUpdatePrefix", BindingFlags.Static | BindingFlags.NonPublic);
        if (update == null || updatePrefix == null) return;

        try
        {
            if (start != null && startPrefix != null)
                harmony.Patch(start, prefix: new HarmonyMethod(startPrefix));
            harmony.Patch(update, prefix: new HarmonyMethod(updatePrefix));
            rangeWindUpGuardInstalled = true;
            Logger.LogInfo("Safe RangeWeaponWindUp.Start/Update guards installed.");
        }
        catch (Exception ex) { Logger.LogWarning("Could not install RangeWeaponWindUp guard: " + ex.Message); }
    }

    /// <summary>
    /// A Harmony prefix that returns false skips the original Start. This one lets Start run only
    /// for a Component that has a RangeWeapon on the same object, a fire-rate curve with at least
    /// one key, and a non-null rotation transform. Any reflection failure also skips Start.
    /// </summary>
    static bool RangeWeaponWindUpStartPrefix(object __instance)
    {
        if (Instance == null) return true;
        Component self = __instance as Component;
        if (self == null) return false;
        try
        {
            Type rangeWeaponType = Instance.FindType("RangeWeapon");
            if (rangeWeaponType == null || self.GetComponent(rangeWeaponType) == null) return false;
            // Skip wind-ups whose fire-rate curve is missing or empty.
            FieldInfo curveField = self.GetType().GetField("fireRateCurve", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            AnimationCurve curve = curveField != null ? curveField.GetValue(self) as AnimationCurve : null;
            // Both length and keys are checked, so an empty curve that is still non-null counts as
            // missing.
            if (curve == null || curve.length == 0 || curve.keys == null || curve.keys.Length == 0) return false;
            // Skip wind-ups without a rotation transform.
            FieldInfo rotationField = self.GetType().GetField("rotationTransform", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (rotationField == null || rotationField.GetValue(self) == null) return false;
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Guards Update each frame in the same way as Start, with one more rule: the object's root
    /// hierarchy must contain a WeaponHandler. The curve test here checks only its length, not its
    /// keys array.
    /// </summary>
    static bool RangeWeaponWindUpUpdatePrefix(object __instance)
    {
        if (Instance == null) return true;
        Component self = __instance as Component;
        if (self == null) return false;
        try
        {
            Type rangeWeaponType = Instance.FindType("RangeWeapon");
            Type handlerType = Instance.FindType("WeaponHandler");
            if (rangeWeaponType == null || handlerType == null) return false;
            if (self.GetComponent(rangeWeaponType) == null) return false;
            Transform root = self.transform.root;
            // The true argument makes the search include inactive children, so a handler on a
            // disabled object still lets Update run.
            if (root == null || root.GetComponentInChildren(handlerType, true) == null) return false;
            FieldInfo rotationField = self.GetType().GetField("rotationTransform", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (rotationField == null || rotationField.GetValue(self) == null) return false;
            FieldInfo curveField = self.GetType().GetField("fireRateCurve", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            AnimationCurve curve = curveField != null ? curveField.GetValue(self) as AnimationCurve : null;
            if (curve == null || curve.length == 0) return false;
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Harmony passes the patched method's first argument as __0, here the spawned projectile.
    /// Weapons with no marker in their parents are left as the game made them. The order below
    /// matters: stats, then tint and visibility, then the FX child, then size, and clones last.
    /// Each extra shot is a full copy of the finished projectile, including its attached FX and
    /// scale.
    /// </summary>
    static void RangeWeaponSetProjectileStatsPostfix(object __instance, GameObject __0) { GameObject spawned = __0;
        if (Instance == null || __instance == null || spawned == null) return;
        try
        {
            // SetProjectileStats(GameObject, bool) copies lots of native state
            // (fireRecoil, cutMeeleEffect...). Apply projectile/effect changes
            // afterwards so it cannot overwrite them with stale defaults.
            Component c = __instance as Component;
            if (c == null) return;
            WeaponEditorSettingsMarker marker = c.GetComponentInParent<WeaponEditorSettingsMarker>();
            if (marker == null) return;

            if (marker.applyProjectileSettings)
            {
                // A fresh WeaponSettings is filled from the marker. applyProjectileSettings is
                // forced true because ApplyProjectileSettingsToSpawnedObject does nothing without
                // it.
                WeaponSettings projectileSettings = new WeaponSettings();
                projectileSettings.colorHex = marker.colorHex;
                projectileSettings.damage = marker.damage;
                projectileSettings.cooldown = marker.cooldown;
                projectileSettings.meleeForce = marker.meleeForce;
                projectileSettings.projectileDamage = marker.projectileDamage;
                projectileSettings.projectileSpeed = marker.projectileSpeed;
                projectileSettings.projectileGravity = marker.projectileGravity;
                projectileSettings.projectileDrag = marker.projectileDrag;
                projectileSettings.projectileRange = marker.projectileRange;
                projectileSettings.applyProjectileSettings = true;
                Instance.ApplyProjectileSettingsToSpawnedObject(spawned, projectileSettings);
            }
            // The projectile's own tint and invisible flags are applied before the shot FX is
            // attached, so they never recolour or hide that FX.
            Instance.ApplyProjectileAppearanceToSpawnedObject(spawned, marker);
            // With effectModeAlways set, this per-shot FX is not attached here.
            if (!marker.effectModeAlways && !string.IsNullOrEmpty(marker.replacementEffectName))
                Instance.AttachSelectedFxToShot(spawned, marker);
            // The size is clamped to 0.1–10 and multiplies the current scale. For example, 2 turns
            // (1,1,1) into (2,2,2), and 25 is clamped to 10. Values within 0.001 of 1 leave the
            // scale untouched.
            float customSize = Mathf.Clamp(marker.projectileSize, 0.1f, 10f);
            if (Mathf.Abs(customSize - 1f) > 0.001f) spawned.transform.localScale *= customSize;

            // The count is clamped to 1–20 and includes the original shot. A count of 5 gives 4
            // extra shots, and 0 or 1 gives none.
            int extraCount = Mathf.Clamp(marker.projectileCount, 1, 20) - 1;
            if (extraCount > 0)
            {
                Rigidbody template = spawned.GetComponentInChildren<Rigidbody>();
                for (int i = 0; i < extraCount; i++)
                {
                    // Clones are spread along the projectile's right axis, centred on the
                    // original, 0.035 apart. With 4 extras, i = 0..3 gives offsets of -0.0525,
                    // -0.0175, 0.0175 and 0.0525.
                    Vector3 offset = spawned.transform.right * ((i - (extraCount - 1) * 0.5f) * 0.035f);
                    GameObject extra = UnityEngine.Object.Instantiate(spawned, spawned.transform.position + offset, spawned.transform.rotation);
                    extra.name = spawned.name + "__WeaponEditorExtraShot";
                    Rigidbody r = extra.GetComponentInChildren<Rigidbody>();
                    // Copying the first Rigidbody's velocity makes each clone travel like the
                    // original instead of starting at rest.
                    if (template != null && r != null) { r.velocity = template.velocity; r.angularVelocity = template.angularVelocity; }
                }
            }
        }
        catch (Exception ex) { if (Instance != null) Instance.Logger.LogWarning("Projectile property/FX patch skipped: " + ex.Message); }
    }

    /// <summary>
    /// Adds one visual-only FX prefab as a child of a single projectile. The prefab is looked up by
    /// the marker's effect name and rejected if it is a skill or has no visual effect. The copy is
    /// placed at the projectile's origin, scaled, optionally tinted, and its particles, trails and
    /// lines are forced on.
    /// </summary>
    private void AttachSelectedFxToShot(GameObject spawnedProjectile, WeaponEditorSettingsMarker marker)
    {
        if (spawnedProjectile == null || marker == null || string.IsNullOrEmpty(marker.replacementEffectName)) return;

        // Defensive idempotency: even if a future clone already carries the marker, never stack the
        // same shot FX onto the same runtime projectile twice.
        Transform[] existing = spawnedProjectile.GetComponentsInChildren<Transform>(true);
        foreach (Transform t in existing)
            if (t != null && t != spawnedProjectile.transform && t.name.StartsWith("__WeaponEditor_ShotFX__", StringComparison.Ordinal)) return;

        GameObject prefab = FindCatalogPrefab(marker.replacementEffectName, false);
        if (prefab == null)
        {
            Logger.LogWarning("Shot FX not found in the visual-effects catalog: " + marker.replacementEffectName);
            return;
        }
        if (IsSkillPrefab(prefab) || !HasVisualEffect(prefab))
        {
            Logger.LogWarning("Selected item is not a visual-only FX prefab: " + marker.replacementEffectName + ". Choose an entry from PARTICLES / VISUAL EFFECTS.");
            return;
        }

        GameObject fx = null;
        try
        {
            fx = UnityEngine.Object.Instantiate(prefab, spawnedProjectile.transform, false);
            // This prefix is what the duplicate check above looks for.
            fx.name = "__WeaponEditor_ShotFX__" + prefab.name;
            fx.transform.localPosition = Vector3.zero;
            fx.transform.localRotation = Quaternion.identity;
            float editedScale = ClampUserScale(marker.effectScale);
            // The user scale multiplies the prefab's own scale instead of replacing it. For
            // example, prefab scale (2,2,2) with effectScale 0.5 gives (1,1,1).
            fx.transform.localScale = prefab.transform.localScale * editedScale;
            fx.SetActive(true);

            Color fxColor;
            if (marker.applyEffectColor && TryParseHexColor(marker.effectColorHex, out fxColor))
                TintVfxObject(fx, fxColor, marker.effectColorBrightness);

            ParticleSystem[] systems = fx.GetComponentsInChildren<ParticleSystem>(true);
            for (int i = 0; i < systems.Length; i++)
            {
                ParticleSystem p = systems[i];
                if (p == null) continue;
                p.gameObject.SetActive(true);
                // Play(true) also starts child systems. Errors are ignored per system, so one
                // failing system does not stop the rest from starting.
                try { p.Play(true); } catch { }
            }
            TrailRenderer[] trails = fx.GetComponentsInChildren<TrailRenderer>(true);
            for (int i = 0; i < trails.Length; i++) if (trails[i] != null) trails[i].emitting = true;
            LineRenderer[] lines = fx.GetComponentsInChildren<LineRenderer>(true);
            for (int i = 0; i < lines.Length; i++) if (lines[i] != null) lines[i].enabled = true;
        }
        catch (Exception ex) { if (fx != null) UnityEngine.Object.Destroy(fx); Logger.LogWarning("Could not attach selected shot FX '" + marker.replacementEffectName + "': " + ex.Message); }
    }

    /// <summary>
    /// Tints the projectile's own visuals and hides them on request. Colliders, physics and damage
    /// stay as they are. Brightness is normalised before tinting here.
    /// </summary>
    private void ApplyProjectileAppearanceToSpawnedObject(GameObject spawnedProjectile, WeaponEditorSettingsMarker marker)
    {
        if (spawnedProjectile == null || marker == null) return;

        Color tint;
        if (marker.applyProjectileColor && TryParseHexColor(marker.projectileColorHex, out tint))
            TintVfxObject(spawnedProjectile, tint, NormalizeColorBrightness(marker.projectileColorBrightness));

        // Keep colliders/physics/damage intact. Visual flags control only renderers, so a nearly
        // invisible projectile remains usable even when no replacement particle action is selected.
        if (marker.projectileModelInvisible)
        {
            // ParticleSystemRenderer, TrailRenderer and LineRenderer all derive from Renderer, so
            // model-invisible hides particles, trails and lines too, not only meshes.
            Renderer[] renderers = spawnedProjectile.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++) if (renderers[i] != null) renderers[i].enabled = false;
        }
        if (marker.projectileParticleInvisible)
        {
            // Particle-invisible hides only the particle, trail and line renderers, so the mesh
            // stays visible.
            ParticleSystemRenderer[] systems = spawnedProjectile.GetComponentsInChildren<ParticleSystemRenderer>(true);
            for (int i = 0; i < systems.Length; i++) if (systems[i] != null) systems[i].enabled = false;
            TrailRenderer[] trails = spawnedProjectile.GetComponentsInChildren<TrailRenderer>(true);
            for (int i = 0; i < trails.Length; i++) if (trails[i] != null) trails[i].enabled = false;
            LineRenderer[] lines = spawnedProjectile.GetComponentsInChildren<LineRenderer>(true);
            for (int i = 0; i < lines.Length; i++) if (lines[i] != null) lines[i].enabled = false;
        }
    }

    /// <summary>
    /// Changes the spawned instance only. Components are found by type name. Damage goes to
    /// CollisionWeapon, and gravity and drag go to MoveTransform. Range is applied only above 0.01,
    /// so 0 keeps the native range.
    /// </summary>
    private void ApplyProjectileSettingsToSpawnedObject(GameObject spawnedObject, WeaponSettings settings)
    {
        if (spawnedObject == null || settings == null || !settings.applyProjectileSettings) return;

        // Projectile-instance only: never edit the shared prefab and never disable collision.
        Component collision = GetComponentByTypeNameInChildren(spawnedObject, "CollisionWeapon");
        SetNumericMember(collision, "damage", settings.projectileDamage);

        Component move = GetComponentByTypeNameInChildren(spawnedObject, "MoveTransform");
        SetNumericMember(move, "gravity", settings.projectileGravity);
        SetNumericMember(move, "drag", settings.projectileDrag);
        if (settings.projectileRange > 0.01f) ApplyProjectileRange(spawnedObject, settings.projectileRange, settings.projectileSpeed);

        // Some implementations cache the starting impulse in MoveTransform; reinforce both public
        // fields when present so speed and range remain consistent for this projectile instance.
        Vector3 impulse;
        if (TryReadVector3Member(move, "selfImpulse", out impulse))
        {
            // A near-zero impulse is left alone because it has no usable direction. Otherwise the
            // direction is kept and the length set to the speed, floored at 0. For example,
            // (0,0,40) with speed 60 becomes (0,0,60).
            if (impulse.sqrMagnitude > 0.0001f)
            {
                Vector3 direction = impulse.normalized;
                SetMemberValue(move, "selfImpulse", direction * Mathf.Max(0f, settings.projectileSpeed));
            }
        }
    }

    /// <summary>
    /// Writes the range into any known distance member on every non-Transform component in the
    /// hierarchy, including inactive ones. If none accepts it, the range is converted to a
    /// lifetime. If that also fails, a warning is logged and the projectile is left unchanged.
    /// </summary>
    private void ApplyProjectileRange(GameObject projectile, float desiredRange, float speed)
    {
        if (projectile == null || desiredRange <= 0f) return;
        string[] distanceMembers = new string[] { "maxDistance", "maximumDistance", "maxRange", "range", "maxTravelDistance", "travelDistanceLimit" };
        bool distanceChanged = false;
        Component[] components = projectile.GetComponentsInChildren<Component>(true);
        foreach (Component component in components)
        {
            if (component == null || component is Transform) continue;
            foreach (string member in distanceMembers)
                if (SetNumericMember(component, member, desiredRange)) distanceChanged = true;
        }
        // A distance member on any component is enough; once one accepts the range, lifetime
        // members are never touched.
        if (distanceChanged) return;

        // Fallback: map the requested range to a finite lifetime only when distance state is absent.
        float lifetime = desiredRange / Mathf.Max(0.1f, speed);
        string[] lifetimeMembers = new string[] { "lifeTime", "lifetime", "LifeTime", "Lifetime", "timeToLive", "maxLifetime", "destroyAfter", "removeAfter" };
        bool lifetimeChanged = false;
        foreach (Component component in components)
        {
            if (component == null || component is Transform) continue;
            foreach (string member in lifetimeMembers)
                if (SetNumericMember(component, member, lifetime)) lifetimeChanged = true;
        }
        if (!lifetimeChanged)
            Logger.LogWarning("Projectile range was requested, but this projectile exposes no supported range/lifetime member; its native range is unchanged.");
    }

    private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        // A Unity scene load destroys the Canvas hierarchy but does not call OnDestroy on this
        // component, so close the builder explicitly.
        CloseWeaponBuilder();

        // Clearing every cache and resetting the scanned flags makes the next picker or list scan
        // again in the new scene, instead of reusing candidates from the previous one.
        weaponCandidates.Clear();
        weaponDisplayNameCache.Clear();
        weaponCatalogScanned = false;
        cachedEffectPrefabCandidates.Clear();
        cachedExplosionPrefabCandidates.Clear();
        prefabPickerCandidates.Clear();
        prefabCatalogScanned = false;
        cachedProjectilePrefabCandidates.Clear();
        projectilePickerCandidates.Clear();
        projectileCatalogScanned = false;
        modelPartCandidates.Clear();
        modelPartCandidateLabels.Clear();
        modelPartCandidateSearchTerms.Clear();
        modelPartVisualKeys.Clear();
        modelPartPrefabCache.Clear();
        missingModelPartPrefabNames.Clear();
        modelPartCatalogScanned = false;
        // The selection is reset to none (-1) along with the saved-record selection, so the editor
        // does not keep pointing at entries from the old lists.
        selectedWeaponIndex = -1;
        selectedSavedWeaponRecord = null;
        showingSavedWeaponList = false;

        // The registered keys are cleared before registration restarts, so saved weapons are
        // registered again in the new scene.
        registeredSavedWeaponKeys.Clear();
        StartCoroutine(TryCreateButton());
        StartSavedWeaponRegistration();
    }

    // =====================
    // Button
    // =====================

    IEnumerator TryCreateButton()
    {
        // The menu container may not exist right after load. This tries once a second, up to 40
        // times, stops on the first success, and logs a warning only after all attempts fail.
        for (int i = 0; i < 40; i++)
        {
            if (TryCreateMenuButton())
                yield break;

            yield return new WaitForSeconds(1f);
        }

        Logger.LogWarning("Could not find the TABS main menu button container.");
    }

    // =====================
    // Safe type lookup
    // =====================

    Type FindType(string typeName)
    {
        // Returns null for a null or empty name. Each assembly is asked first for the exact full
        // name, then scanned for a matching short name; the first match in assembly order wins and
        // is cached. Exceptions, for example from GetTypes on an assembly that cannot load, are
        // swallowed so the search moves on. Names that are not found are not cached, so every
        // later lookup of them scans all assemblies again.
        if (string.IsNullOrEmpty(typeName)) return null;
        Type cached;
        if (cachedTypes.TryGetValue(typeName, out cached)) return cached;

        foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            try
            {
                Type found = assembly.GetType(typeName, false);
                if (found != null) { cachedTypes[typeName] = found; return found; }
                // Fall back to a match on the short type name and cache it.
                foreach (Type t in assembly.GetTypes()) { if (t != null && t.Name == typeName) { cachedTypes[typeName] = t; return t; } }
            }
            catch { }
        }
        return null;
    }
}
