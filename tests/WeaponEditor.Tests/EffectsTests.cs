/*
 * Covers the FX, Skill and Shot tabs of the editor and how saved weapons fight in battle. Each
 * test selects a stock weapon through GameSession commands. It then checks screen text, log lines,
 * children of the preview copy, or the shot lines the battle command prints. Edits are expected on
 * the preview and on its own projectile copy, while the content database weapons keep their
 * values.
 */
using UnityEngine;
using Xunit;

public class EffectsTests
{
    /// <summary>
    /// Searches the whole hierarchy, inactive objects included, and returns the first transform
    /// with that exact name, or null if there is none. A Null check below therefore means the
    /// effect object is absent anywhere under the root.
    /// </summary>
    private static Transform Child(GameObject root, string name)
    {
        foreach (Transform t in root.GetComponentsInChildren<Transform>(true)) if (t.name == name) return t;
        return null;
    }

    [Fact]
    public void TheHitFxPickerListsEffectsAndItsModeSwitchesHitAndAlways()
    {
        using (GameSession game = new GameSession())
        {
            // Half a second of game time passes before the picker is read, and again before its
            // filtered list is read.
            string picker = game.Run("key F7", "click WeaponItem_2", "click TabFX", "click ReplacementEffectBrowse", "wait 0.5", "screen");
            Assert.Contains("PrefabPickerTitle: PARTICLES / VISUAL EFFECTS", picker);
            foreach (string effect in new[] { "HitSparks", "SmokeTrail", "MagicGlow", "BigExplosion" }) Assert.Contains("PrefabChoice_" + effect + ": " + effect, picker);
            // The Hit FX picker lists only effect prefabs: no weapons, and no skill prefabs such
            // as FireballSkill.
            Assert.DoesNotContain("Weapon_", picker);
            Assert.DoesNotContain("PrefabChoice_FireballSkill", picker);
            string filtered = game.Run("type PrefabPickerSearch SPARK", "wait 0.5", "screen");
            Assert.Contains("PrefabChoice_HitSparks", filtered);
            Assert.DoesNotContain("PrefabChoice_SmokeTrail", filtered);

            // In HIT mode choosing an effect only fills the field, and nothing is attached to the
            // preview.
            Assert.Contains("ReplacementEffectInput = HitSparks", game.Run("click PrefabChoice_HitSparks", "screen"));
            Assert.Null(Child(GameSession.Preview("Weapon_Crossbow"), "__WeaponEditor_EffectPrefab__HitSparks"));
            // ALWAYS attaches the effect under the preview with the __WeaponEditor_EffectPrefab__
            // prefix and shows it in the preview image, and switching back to HIT removes it.
            string always = game.Run("click EffectModeToggle", "screen");
            Assert.Contains("EffectModeToggle: ALWAYS", always);
            Assert.Contains("view WeaponPreviewImage: __WeaponEditor_EffectPrefab__HitSparks", always);
            Assert.NotNull(Child(GameSession.Preview("Weapon_Crossbow"), "__WeaponEditor_EffectPrefab__HitSparks"));
            Assert.Contains("EffectModeToggle: HIT", game.Run("click EffectModeToggle", "screen"));
            Assert.Null(Child(GameSession.Preview("Weapon_Crossbow"), "__WeaponEditor_EffectPrefab__HitSparks"));
        }
    }

    [Fact]
    public void TheFxColourComesFromAHexOrThePaletteAndTheTintToggles()
    {
        using (GameSession game = new GameSession())
        {
            // A valid hex typed into the field turns the tint on by itself.
            Assert.Contains("EffectTintToggle: ON", game.Run("key F7", "click WeaponItem_2", "click TabFX", "type EffectColorHexInput ff8000", "screen"));
            Assert.Contains("EffectTintToggle: OFF", game.Run("click EffectTintToggle", "screen"));
            // Applying a palette choice writes its hex into the field, turns the tint back on and
            // closes the picker.
            string applied = game.Run("click EffectColorPickerButton", "click EffectPaletteColor_7_0", "slide EffectBrightnessSlider 0.75", "click ApplyEffectColorPicker", "screen");
            Assert.Contains("EffectColorHexInput = 330000", applied);
            Assert.Contains("EffectTintToggle: ON", applied);
            Assert.DoesNotContain("EffectColorPickerTitle", applied);
        }
    }

    [Fact]
    public void ABadHexChangesNothing()
    {
        using (GameSession game = new GameSession())
        {
            // An unreadable hex stays as text in the field but sets no colour, so the tint stays
            // off.
            string screen = game.Run("key F7", "click WeaponItem_2", "click TabFX", "type EffectColorHexInput zz", "screen");
            Assert.Contains("EffectTintToggle: OFF", screen);
            Assert.Contains("EffectColorHexInput = zz", screen);
            // The later bad ZZZ does not replace the stored colour: the save records the last
            // valid hex, in upper case.
            game.Run("type EffectColorHexInput ff0000", "type EffectColorHexInput ZZZ", "type SaveWeaponNameInput Red", "click Save");
            Assert.Contains("\"effectColorHex\":\"FF0000\"", game.Decoded("WeaponEditorSavedWeapons.txt"));
            Assert.Contains("EffectColorHexPreview: #FF0000", game.Run("click EffectColorPickerButton", "screen"));
        }
    }

    [Fact]
    public void AnEffectNameNotInTheCatalogIsSkippedWithAWarning()
    {
        using (GameSession game = new GameSession())
        {
            // ALWAYS mode with a name not in the catalog logs a warning and attaches nothing.
            game.Run("key F7", "click WeaponItem_2", "click TabFX", "type ReplacementEffectInput Nope", "click EffectModeToggle");
            Assert.Contains("Hit FX not found in the catalog: Nope", game.Log);
            Assert.Null(Child(GameSession.Preview("Weapon_Crossbow"), "__WeaponEditor_EffectPrefab__Nope"));
        }
    }

    [Fact]
    public void OldHitFxIsStrippedFromTheWeaponsOwnProjectileCopyOnly()
    {
        using (GameSession game = new GameSession())
        {
            // Turning the old hit FX off gives the preview its own projectile copy, with the
            // WeaponEditorProjectile_ prefix, whose hitEffect is cleared.
            Assert.Contains("DisableOriginalHitFxToggle: OLD HIT FX: OFF", game.Run("key F7", "click WeaponItem_2", "click TabFX", "click DisableOriginalHitFxToggle", "screen"));
            RangeWeapon range = GameSession.Preview("Weapon_Crossbow").GetComponent<RangeWeapon>();
            Assert.Equal("WeaponEditorProjectile_Bolt", range.ObjectToSpawn.name);
            Assert.Null(range.ObjectToSpawn.GetComponent<ProjectileHit>().hitEffect);
            // The database entry's projectile still has HitSparks, so only the copy was stripped.
            GameObject shared = ContentDatabase.Instance().LandfallContentDatabase.m_weapons[new DatabaseID(0, 3)].GetComponent<RangeWeapon>().ObjectToSpawn;
            Assert.Equal("HitSparks", shared.GetComponent<ProjectileHit>().hitEffect.name);
        }
    }

    [Fact]
    public void ASkillGoesOnTheWeaponsProjectileCopyAndOldAbilityToggles()
    {
        using (GameSession game = new GameSession())
        {
            // The skill picker lists skills and leaves out weapons.
            string picker = game.Run("key F7", "click WeaponItem_2", "click TabSkill", "click SkillEffectBrowse", "wait 0.5", "screen");
            Assert.Contains("PrefabPickerTitle: SKILLS / BURSTS", picker);
            Assert.Contains("PrefabChoice_FireballSkill", picker);
            Assert.Contains("PrefabChoice_ShieldSkill", picker);
            Assert.DoesNotContain("Weapon_Cannon", picker);
            Assert.Contains("SkillEffectInput = FireballSkill", game.Run("click PrefabChoice_FireballSkill", "screen"));
            // The chosen skill goes under the preview's spawned projectile, with the
            // __WeaponEditor_ExplosionPrefab__ prefix, rather than under the weapon.
            Assert.NotNull(Child(GameSession.Preview("Weapon_Crossbow").GetComponent<RangeWeapon>().ObjectToSpawn, "__WeaponEditor_ExplosionPrefab__FireballSkill"));

            // The old-ability toggle turns the preview's SpecialAbility off, and a second click
            // turns it back on.
            Assert.Contains("OLD ABILITY: OFF", game.Run("click WeaponItem_3", "click TabSkill", "click DisableOriginalAbilityToggle", "screen"));
            Assert.False(GameSession.Preview("Weapon_Cannon").GetComponent<SpecialAbility>().enabled);
            game.Run("click DisableOriginalAbilityToggle");
            Assert.True(GameSession.Preview("Weapon_Cannon").GetComponent<SpecialAbility>().enabled);
        }
    }

    [Fact]
    public void TheProjectilePickerReplacesAndResetResetsTheShot()
    {
        using (GameSession game = new GameSession())
        {
            string picker = game.Run("key F7", "click WeaponItem_2", "click TabShot", "click ReplacementProjectileBrowse", "screen");
            Assert.Contains("ProjectilePickerRow_0: Bolt", picker);
            Assert.Contains("ProjectilePickerRow_1: CannonBall", picker);
            // cann drops the Bolt row, and the rows are not renumbered: CannonBall is still
            // clicked as row 1 after filtering.
            string filtered = game.Run("type ProjectilePickerSearch cann", "screen");
            Assert.DoesNotContain("ProjectilePickerRow_0", filtered);
            Assert.Contains("ReplacementProjectileInput = CannonBall", game.Run("click ProjectilePickerRow_1", "screen"));
            Assert.Equal("CannonBall", GameSession.Preview("Weapon_Crossbow").GetComponent<RangeWeapon>().ObjectToSpawn.name);
            // Clear empties the field, printed as nothing before the newline, and the preview
            // spawns the stock Bolt again.
            Assert.Contains("ReplacementProjectileInput = \n", game.Run("click ClearProjectileSelection", "screen"));
            Assert.Equal("Bolt", GameSession.Preview("Weapon_Crossbow").GetComponent<RangeWeapon>().ObjectToSpawn.name);
        }
    }

    [Fact]
    public void ASavedRangedWeaponsShotsCarryTheEditsInBattle()
    {
        using (GameSession game = new GameSession())
        {
            // Every field is set before one save, and the save name Zap is what the battle command
            // uses to pick this weapon.
            game.Run("key F7", "click WeaponItem_2", "type ProjectileDamageInput 300", "type ProjectileGravityInput 1", "type ProjectileDragInput 0", "type ProjectileSpeedInput 90",
                "click TabFX", "type ReplacementEffectInput HitSparks",
                "click TabShot", "type ProjectileRangeInput 150", "type ProjectileSizeInput 2", "type ProjectileCountInput 3",
                "click ProjectileColorPickerButton", "click ProjectilePaletteColor_7_0", "click ProjectilePaletteModelInvisible", "click SaveProjectileColorPicker",
                "type SaveWeaponNameInput Zap", "click Save");
            string battle = game.Run("battle Zap");
            // Amount 3 gives three shots, each still a clone of the Bolt prefab.
            Assert.Equal(3, GameSession.Count(battle, "shot: Bolt(Clone)"));
            // Each shot line carries every edit. The invisible-model choice changes the renderer
            // figure from the stock 2/2, and the hit FX appears under the __WeaponEditor_ShotFX__
            // prefix.
            Assert.Equal(3, GameSession.Count(battle, "damage=300 gravity=1 drag=0 speed=90 range=150 scale=2 color=330000 renderers=1/3 fx=__WeaponEditor_ShotFX__HitSparks"));
            // The stock Crossbow still fires with its source values, so saving Zap left the source
            // weapon unchanged.
            Assert.Contains("shot: Bolt(Clone) damage=45 gravity=5 drag=0.1 speed=40 range=80 scale=1 color=B2B8BF renderers=2/2 fx=-", game.Run("battle Crossbow"));
        }
    }

    [Fact]
    public void TheShotAmountIsHeldToTwenty()
    {
        using (GameSession game = new GameSession())
        {
            // 50 shots are asked for, but the battle prints only 20, the cap on Amount.
            game.Run("key F7", "click WeaponItem_2", "click TabShot", "type ProjectileCountInput 50", "type SaveWeaponNameInput Rain", "click Save");
            Assert.Equal(20, GameSession.Count(game.Run("battle Rain"), "shot: "));
        }
    }

    [Fact]
    public void ASavedMeleeWeaponFightsWithItsEditedStats()
    {
        using (GameSession game = new GameSession())
        {
            game.Run("key F7", "click WeaponItem_0", "type DamageInput 90", "type CooldownInput 0.4", "type MeleeForceInput 300", "type SaveWeaponNameInput Cleaver", "click Save");
            // The melee stats saved as Cleaver reach the battle copy: damage, cooldown and force
            // all show the typed values.
            Assert.Contains("battle: Cleaver damage=90 cooldown=0.4 force=300", game.Run("battle Cleaver"));
        }
    }

    [Fact]
    public void TheWindUpGuardRunsACompleteWindUpAndSkipsAnIncompleteOne()
    {
        using (GameSession game = new GameSession())
        {
            // Both stock weapons fight in turn: the Crossbow's wind-up runs, the Cannon's is
            // skipped, and neither logs an exception.
            game.Run("battle Crossbow", "battle Cannon");
            Assert.Contains("Weapon_Crossbow(Clone) wind-up started.", game.Log);
            Assert.DoesNotContain("Weapon_Cannon(Clone) wind-up started.", game.Log);
            Assert.DoesNotContain("exception", game.Log);
        }
    }
}
