/*
 * Holds a weapon editor's settings on a Unity component: global and per-part colors, part
 * visibility, extra model parts, melee and projectile stats, effect replacements, root transform,
 * scale and a schema number. Apply copies these values from an object of any type by looking up
 * its fields by name through reflection, so the source does not have to share this class's type.
 * Each field is read on its own. A missing field, or a value that fails to convert, leaves the
 * current value as it was, so the declared defaults act as fallbacks. ToSettings hands back the
 * component itself.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

public class WeaponEditorSettingsMarker : MonoBehaviour
{
    /// <summary>
    /// Does nothing for a null source. Otherwise each setting is looked up as a public or
    /// non-public instance field on the source's runtime type. Lookups are independent, so one
    /// failing conversion does not stop the rest. Convert.ToBoolean and Convert.ToInt32 turn a null
    /// field value into false or 0 rather than keeping the current value.
    /// </summary>
    public void Apply(object source)
    {
        if (source == null) return;
        Type type = source.GetType();
        sourceName = ReadString(type, source, "sourceName", sourceName);
        colorHex = ReadString(type, source, "colorHex", colorHex);
        FieldInfo applyGlobalColorField = type.GetField("applyGlobalColor", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        if (applyGlobalColorField != null)
        {
            try { applyGlobalColor = Convert.ToBoolean(applyGlobalColorField.GetValue(source)); } catch { }
        }
        FieldInfo partColorsField = type.GetField("partColors", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        if (partColorsField != null)
        {
            try
            {
                object rawPartColors = partColorsField.GetValue(source);
                // The cast only matches a List of this element type. Any other collection gives
                // null, and partColors is then left unchanged.
                List<WeaponEditorPartColor> parsedPartColors = rawPartColors as List<WeaponEditorPartColor>;
                if (parsedPartColors != null)
                {
                    // The list is replaced, not appended to, so applying the same source twice
                    // does not double the rules. Each rule is copied into a new instance, so later
                    // edits to the source's elements do not reach this component. Null entries are
                    // dropped, and a null colorProperty becomes an empty string.
                    partColors = new List<WeaponEditorPartColor>();
                    foreach (WeaponEditorPartColor rule in parsedPartColors)
                    {
                        if (rule == null) continue;
                        partColors.Add(new WeaponEditorPartColor
                        {
                            rendererPath = rule.rendererPath,
                            materialIndex = rule.materialIndex,
                            colorProperty = rule.colorProperty ?? string.Empty,
                            colorHex = rule.colorHex,
                            brightnessMultiplier = rule.brightnessMultiplier
                        });
                    }
                }
            }
            catch { }
        }
        FieldInfo partVisibilitiesField = type.GetField("partVisibilities", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        if (partVisibilitiesField != null)
        {
            try
            {
                List<WeaponEditorPartVisibility> parsedVisibilities = partVisibilitiesField.GetValue(source) as List<WeaponEditorPartVisibility>;
                if (parsedVisibilities != null)
                {
                    // Same rebuild as partColors. Here the null rendererPath is the value
                    // normalized to an empty string.
                    partVisibilities = new List<WeaponEditorPartVisibility>();
                    foreach (WeaponEditorPartVisibility item in parsedVisibilities)
                        if (item != null)
                            partVisibilities.Add(new WeaponEditorPartVisibility { rendererPath = item.rendererPath ?? string.Empty, modelInvisible = item.modelInvisible, particleInvisible = item.particleInvisible });
                }
            }
            catch { }
        }
        FieldInfo modelPartsField = type.GetField("modelParts", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        if (modelPartsField != null)
        {
            try
            {
                List<WeaponEditorModelPart> parsedModelParts = modelPartsField.GetValue(source) as List<WeaponEditorModelPart>;
                if (parsedModelParts != null)
                {
                    // Copies each part's name and local position, rotation and scale into new
                    // instances. Null entries are skipped.
                    modelParts = new List<WeaponEditorModelPart>();
                    foreach (WeaponEditorModelPart item in parsedModelParts)
                        if (item != null)
                            modelParts.Add(new WeaponEditorModelPart { sourceName = item.sourceName, localPosition = item.localPosition, localEulerAngles = item.localEulerAngles, localScale = item.localScale });
                }
            }
            catch { }
        }
        damage = ReadFloat(type, source, "damage", damage);
        cooldown = ReadFloat(type, source, "cooldown", cooldown);

        // Older JSON without meleeForce / overrideMeleeForce keeps the field defaults above.
        meleeForce = ReadFloat(type, source, "meleeForce", meleeForce);
        FieldInfo overrideMeleeForceField = type.GetField("overrideMeleeForce", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        if (overrideMeleeForceField != null)
        {
            try
            {
                overrideMeleeForce = Convert.ToBoolean(overrideMeleeForceField.GetValue(source));
            }
            catch { }
        }
        // Projectile stats are read as they are, with no range checks, unlike range, count and
        // size below.
        projectileDamage = ReadFloat(type, source, "projectileDamage", projectileDamage);
        projectileSpeed = ReadFloat(type, source, "projectileSpeed", projectileSpeed);
        projectileGravity = ReadFloat(type, source, "projectileGravity", projectileGravity);
        projectileDrag = ReadFloat(type, source, "projectileDrag", projectileDrag);

        // The value is clamped even when it falls back to the current value. For example, -5
        // becomes 0 and 250000 becomes 100000.
        projectileRange = Mathf.Clamp(ReadFloat(type, source, "projectileRange", projectileRange), 0f, 100000f);
        FieldInfo applyProjectileSettingsField = type.GetField("applyProjectileSettings", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        if (applyProjectileSettingsField != null)
        {
            try
            {
                applyProjectileSettings = Convert.ToBoolean(applyProjectileSettingsField.GetValue(source));
            }
            catch { }
        }
        originalProjectileName = ReadString(type, source, "originalProjectileName", originalProjectileName);
        replacementProjectileName = ReadString(type, source, "replacementProjectileName", replacementProjectileName);
        FieldInfo projectileCountField = type.GetField("projectileCount", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        // Kept between 1 and 20. A source value of 0, or a null value that Convert.ToInt32 turns
        // into 0, becomes 1, and 50 becomes 20.
        if (projectileCountField != null) { try { projectileCount = Mathf.Clamp(Convert.ToInt32(projectileCountField.GetValue(source)), 1, 20); } catch { } }
        // Kept between 0.1 and 10. A missing field clamps the current value instead.
        projectileSize = Mathf.Clamp(ReadFloat(type, source, "projectileSize", projectileSize), 0.1f, 10f);
        projectileColorHex = ReadString(type, source, "projectileColorHex", projectileColorHex);
        projectileColorBrightness = ReadFloat(type, source, "projectileColorBrightness", projectileColorBrightness);
        FieldInfo applyProjectileColorField = type.GetField("applyProjectileColor", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        if (applyProjectileColorField != null) { try { applyProjectileColor = Convert.ToBoolean(applyProjectileColorField.GetValue(source)); } catch { } }
        FieldInfo projectileModelInvisibleField = type.GetField("projectileModelInvisible", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        if (projectileModelInvisibleField != null) { try { projectileModelInvisible = Convert.ToBoolean(projectileModelInvisibleField.GetValue(source)); } catch { } }
        FieldInfo projectileParticleInvisibleField = type.GetField("projectileParticleInvisible", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        if (projectileParticleInvisibleField != null) { try { projectileParticleInvisible = Convert.ToBoolean(projectileParticleInvisibleField.GetValue(source)); } catch { } }
        replacementEffectName = ReadString(type, source, "replacementEffectName", replacementEffectName);
        replacementExplosionName = ReadString(type, source, "replacementExplosionName", replacementExplosionName);
        effectColorHex = ReadString(type, source, "effectColorHex", effectColorHex);
        effectColorBrightness = ReadFloat(type, source, "effectColorBrightness", effectColorBrightness);
        FieldInfo applyEffectColorField = type.GetField("applyEffectColor", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        if (applyEffectColorField != null)
        {
            try { applyEffectColor = Convert.ToBoolean(applyEffectColorField.GetValue(source)); } catch { }
        }

        FieldInfo effectModeAlwaysField = type.GetField("effectModeAlways", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        if (effectModeAlwaysField != null) { try { effectModeAlways = Convert.ToBoolean(effectModeAlwaysField.GetValue(source)); } catch { } }
        FieldInfo disableOriginalHitFxField = type.GetField("disableOriginalHitFx", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        if (disableOriginalHitFxField != null) { try { disableOriginalHitFx = Convert.ToBoolean(disableOriginalHitFxField.GetValue(source)); } catch { } }
        FieldInfo disableOriginalAbilityField = type.GetField("disableOriginalAbility", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        if (disableOriginalAbilityField != null) { try { disableOriginalAbility = Convert.ToBoolean(disableOriginalAbilityField.GetValue(source)); } catch { } }
        FieldInfo rootPositionOffsetField = type.GetField("rootPositionOffset", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        // Taken only when the boxed value is already a Vector3. Nothing is converted, so any other
        // type leaves the offset unchanged.
        if (rootPositionOffsetField != null) { try { object value = rootPositionOffsetField.GetValue(source); if (value is Vector3) rootPositionOffset = (Vector3)value; } catch { } }
        FieldInfo rootEulerAnglesField = type.GetField("rootEulerAngles", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        if (rootEulerAnglesField != null) { try { object value = rootEulerAnglesField.GetValue(source); if (value is Vector3) rootEulerAngles = (Vector3)value; } catch { } }
        FieldInfo hasRootTransformField = type.GetField("hasRootTransform", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        if (hasRootTransformField != null) { try { hasRootTransform = Convert.ToBoolean(hasRootTransformField.GetValue(source)); } catch { } }
        FieldInfo invisibleModeField = type.GetField("invisibleMode", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        // Kept between 0 and 2. For example, 5 becomes 2 and -1 becomes 0.
        if (invisibleModeField != null) { try { invisibleMode = Mathf.Clamp(Convert.ToInt32(invisibleModeField.GetValue(source)), 0, 2); } catch { } }
        // weaponScale and effectScale are not clamped. baseScale and hasBaseScale are never read
        // here, so Apply leaves them unchanged.
        weaponScale = ReadFloat(type, source, "weaponScale", weaponScale);
        effectScale = ReadFloat(type, source, "effectScale", effectScale);

        // The source's number replaces the default of 15 as it is, even when it is lower. A
        // missing field keeps the current number.
        FieldInfo schemaVersionField = type.GetField("schemaVersion", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        if (schemaVersionField != null)
        {
            try
            {
                schemaVersion = Convert.ToInt32(schemaVersionField.GetValue(source));
            }
            catch { }
        }
    }

    /// <summary>
    /// Returns this same component, not a copy, so changes the caller makes to the result change
    /// the live settings.
    /// </summary>
    public object ToSettings() => this;

    /// <summary>
    /// Returns the fallback in four cases: the field does not exist, its value is null, its value
    /// is not a string (an int field, for example), or reading it throws.
    /// </summary>
    private static string ReadString(Type type, object source, string fieldName, string fallback)
    {
        FieldInfo field = type.GetField(fieldName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        if (field == null)
            return fallback;

        try
        {
            // Only real strings pass the as cast. There is no ToString conversion of other types.
            return field.GetValue(source) as string ?? fallback;
        }
        catch
        {
            return fallback;
        }
    }

    /// <summary>
    /// Parses with the invariant culture, so a string such as "1.5" reads the same on every system
    /// locale. Numeric fields of any type are widened or narrowed to float.
    /// </summary>
    private static float ReadFloat(Type type, object source, string fieldName, float fallback)
    {
        FieldInfo field = type.GetField(fieldName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        if (field == null)
            return fallback;

        try
        {
            // Convert.ToSingle returns 0 for a null value, so a null object or string field gives
            // 0 and not the fallback.
            return Convert.ToSingle(field.GetValue(source), CultureInfo.InvariantCulture);
        }
        catch
        {
            return fallback;
        }
    }

    /// <summary>
    /// These initial values are what Apply keeps when the source has no matching field.
    /// </summary>
    public string sourceName = string.Empty;
    /// <summary>
    /// Colors are stored as hex strings without a leading '#'. Per-part, projectile and effect
    /// colors use the same form.
    /// </summary>
    public string colorHex = "FFFFFF";
    public bool applyGlobalColor = false;
    public List<WeaponEditorPartColor> partColors = new List<WeaponEditorPartColor>();
    public List<WeaponEditorPartVisibility> partVisibilities = new List<WeaponEditorPartVisibility>();
    public List<WeaponEditorModelPart> modelParts = new List<WeaponEditorModelPart>();
    public float damage = 80f;
    public float cooldown = 1f;
    public float meleeForce = 100f;
    public bool overrideMeleeForce = false;
    public float projectileDamage = 80f;
    public float projectileSpeed = 30f;
    public float projectileGravity = 15f;
    public float projectileDrag = 0f;
    /// <summary>
    /// Apply clamps this to the range 0 to 100000.
    /// </summary>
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
    /// The default is the lowest value Apply allows.
    /// </summary>
    public int projectileCount = 1;
    public float projectileSize = 1f;
    public string replacementEffectName = string.Empty;
    public string replacementExplosionName = string.Empty;
    public string effectColorHex = "FFFFFF";
    public float effectColorBrightness = 1f;
    public bool applyEffectColor = false;
    public bool effectModeAlways = false;
    public bool disableOriginalHitFx = false;
    public bool disableOriginalAbility = false;
    public Vector3 rootPositionOffset = Vector3.zero;
    public Vector3 rootEulerAngles = Vector3.zero;
    public bool hasRootTransform = false;
    /// <summary>
    /// Apply keeps this between 0 and 2.
    /// </summary>
    public int invisibleMode = 0;
    public float weaponScale = 1f;
    public float effectScale = 1f;
    public Vector3 baseScale = Vector3.one;
    public bool hasBaseScale = false;
    /// <summary>
    /// Kept only when the source has no schemaVersion field. Otherwise it is overwritten by the
    /// source's value.
    /// </summary>
    public int schemaVersion = 15;
}
