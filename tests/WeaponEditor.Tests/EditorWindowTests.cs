/*
 * Drives the weapon editor window through GameSession commands and checks the printed screen text
 * and the live preview objects. Each test opens its own session with a fresh config folder, so
 * drafts and saves never carry between tests. List rows follow the stock order Sword, Hammer,
 * Crossbow, Cannon, and the preview is read back by its source object name.
 */
using System.IO;
using UnityEngine;
using Xunit;

public class EditorWindowTests
{

    [Fact]
    public void TheEditorOpensFromTheMenuOrF7AndClosesThreeWays()
    {
        using (GameSession game = new GameSession())
        {
            string screen = game.Run("click WeaponEditorButton", "screen");
            foreach (string part in new[] { "WeaponSearchInput = ", "WeaponItem_0: Sword", "TabStats: STATS", "DamageLabel: Damage", "TransformExplorerTitle: HIERARCHY / PARTS", "TransformInspectorTitle: TRANSFORM", "SaveWeaponNameInput = ", "Save: SAVE", "Close: CLOSE", "StatusText: Status: 4 weapons loaded" })
                Assert.Contains(part, screen);
            // F7 toggles the window: it was opened from the menu button, so the first press closes
            // it and the second reopens it.
            Assert.DoesNotContain("WeaponSearchInput", game.Run("key F7", "screen"));
            Assert.Contains("WeaponSearchInput", game.Run("key F7", "screen"));
            // Escape closes the window just as F7 does, so the next F7 opens it again in the
            // Battle scene.
            Assert.DoesNotContain("WeaponSearchInput", game.Run("key Escape", "screen"));
            Assert.Contains("WeaponSearchInput", game.Run("scene Battle", "key F7", "screen"));
            Assert.DoesNotContain("WeaponSearchInput", game.Run("click Close", "screen"));
        }
    }

    [Fact]
    public void TheListFiltersByDisplayOrObjectNameAndARowShowsItsWeapon()
    {
        using (GameSession game = new GameSession())
        {
            game.Run("key F7");
            // The filter ignores case: upper-case HAMM matches Hammer and drops every other row.
            string filtered = game.Run("type WeaponSearchInput HAMM", "screen");
            Assert.Contains("WeaponItem_1: Hammer", filtered);
            Assert.DoesNotContain("Sword", filtered);
            // Lower-case weapon_cross can only match the object name Weapon_Crossbow, not the
            // display name Crossbow, so the filter checks object names too.
            Assert.Contains("WeaponItem_2: Crossbow", game.Run("type WeaponSearchInput weapon_cross", "screen"));
            Assert.Contains("Message: No matching weapons", game.Run("type WeaponSearchInput zzz", "screen"));
            // Typing no text clears the filter, and all four rows return, with Cannon last at
            // index 3.
            Assert.Contains("WeaponItem_3: Cannon", game.Run("type WeaponSearchInput", "screen"));

            string shown = game.Run("click WeaponItem_2", "screen");
            // Row 2 is the third of four weapons, hence Active (3/4), and the ranged fields are
            // filled from the Crossbow's stock projectile.
            foreach (string part in new[] { "view WeaponPreviewImage: Stock @", "SelectedModelText: Name: Crossbow", "StatusText: Active (3/4)", "CooldownInput = 2", "ProjectileDamageInput = 45", "ProjectileSpeedInput = 40", "ProjectileGravityInput = 5", "ProjectileDragInput = 0.1" })
                Assert.Contains(part, shown);
            // The preview copy is parented under the preview stage, which is the object the orbit
            // drag turns.
            Assert.True(GameSession.Preview("Weapon_Crossbow").transform.IsChildOf(GameObject.Find("WeaponEditorPreviewStage").transform));
            shown = game.Run("click WeaponItem_0", "screen");
            Assert.Contains("DamageInput = 60", shown);
            Assert.Contains("MeleeForceInput = 120", shown);
        }
    }

    [Fact]
    public void ApplyPutsTheStatsOnThePreviewAndLoadRestoresTheSource()
    {
        using (GameSession game = new GameSession())
        {
            // Apply writes the typed values onto the preview copy's CollisionWeapon and
            // MeleeWeapon.
            game.Run("key F7", "click WeaponItem_0", "type DamageInput 75", "type CooldownInput 0.5", "click ApplyProperties");
            Assert.Equal(75f, GameSession.Preview("Weapon_Sword").GetComponent<CollisionWeapon>().damage);
            Assert.Equal(0.5f, GameSession.Preview("Weapon_Sword").GetComponent<MeleeWeapon>().internalCooldown);
            // Reload drops the applied edit and shows the Sword's source damage of 60 again.
            Assert.Contains("DamageInput = 60", game.Run("click ReloadProperties", "screen"));

            // The Crossbow's CollisionWeapon keeps 0 damage after Apply, so DamageInput does not
            // reach that component on this ranged weapon.
            game.Run("click WeaponItem_2", "type DamageInput 50", "click ApplyProperties");
            Assert.Equal(0f, GameSession.Preview("Weapon_Crossbow").GetComponent<CollisionWeapon>().damage);
        }
    }

    [Fact]
    public void AStatPastItsRangeIsClampedOnApply()
    {
        using (GameSession game = new GameSession())
        {
            // Both ends of a range: 99999 damage is held to the 10000 maximum, and a 0 cooldown is
            // raised to the 0.05 minimum.
            game.Run("key F7", "click WeaponItem_0", "type DamageInput 99999", "type CooldownInput 0", "click ApplyProperties");
            Assert.Equal(10000f, GameSession.Preview("Weapon_Sword").GetComponent<CollisionWeapon>().damage);
            Assert.Equal(0.05f, GameSession.Preview("Weapon_Sword").GetComponent<MeleeWeapon>().internalCooldown);
        }
    }

    [Fact]
    public void EachTabShowsOnlyItsOwnRows()
    {
        using (GameSession game = new GameSession())
        {
            game.Run("key F7");
            string fx = game.Run("click TabFX", "screen");
            Assert.Contains("ReplacementEffectLabel: Hit FX", fx);
            Assert.Contains("EffectScaleLabel: Particle/Skill", fx);
            Assert.DoesNotContain("DamageLabel", fx);
            Assert.DoesNotContain("SkillEffectLabel", fx);
            string shot = game.Run("click TabShot", "screen");
            Assert.Contains("ProjectileCountLabel: Amount", shot);
            Assert.DoesNotContain("ReplacementEffectLabel", shot);
            string grip = game.Run("click TabGrip", "screen");
            Assert.Contains("GripRotZLabel: Rotation Z", grip);
            Assert.DoesNotContain("ProjectileCountLabel", grip);
        }
    }

    [Fact]
    public void TheScaleSliderAndFieldScaleThePreview()
    {
        using (GameSession game = new GameSession())
        {
            game.Run("key F7", "click WeaponItem_0");
            // The scale is relative to the size the preview was fitted to on selection, so later
            // checks multiply this value.
            float fit = GameSession.Preview("Weapon_Sword").transform.localScale.x;
            // 2x on the log scale from 0.0001 to 1000000: (log10(2) + 4) / 10.
            Assert.Contains("WeaponScaleValue = 2", game.Run("slide WeaponScaleSlider 0.430103", "screen"));
            // Three decimal places, since 0.430103 only approximates (0.30103 + 4) / 10.
            Assert.Equal(fit * 2f, GameSession.Preview("Weapon_Sword").transform.localScale.x, 3);
            // The trailing x in 3x is tolerated and read as 3.
            Assert.Contains("WeaponScaleValue = 3", game.Run("type WeaponScaleValue 3x", "screen"));
            Assert.Equal(fit * 3f, GameSession.Preview("Weapon_Sword").transform.localScale.x, 3);
            // 1e12 is past the top of the range, so the field shows the 1000000 cap.
            Assert.Contains("WeaponScaleValue = 1000000", game.Run("type WeaponScaleValue 1e12", "screen"));
            Assert.Contains("EffectScaleValue = 0.5", game.Run("click TabFX", "type EffectScaleValue 0.5", "screen"));
        }
    }

    [Fact]
    public void AScaleThatIsNotANumberPutsTheStoredValueBack()
    {
        using (GameSession game = new GameSession())
        {
            game.Run("key F7", "click WeaponItem_0", "type WeaponScaleValue 3");
            // A non-numeric entry puts back the last accepted value, 3, not the source's scale.
            Assert.Contains("WeaponScaleValue = 3", game.Run("type WeaponScaleValue big", "screen"));
        }
    }

    [Fact]
    public void GripFieldsMoveAndTurnThePreview()
    {
        using (GameSession game = new GameSession())
        {
            game.Run("key F7", "click WeaponItem_2", "click TabGrip");
            string screen = game.Run("type GripRotYInput 90", "type GripPosYInput 0.5", "screen");
            // Grip fields drive the same transform the inspector shows, so its rotation and
            // position fields carry the grip values.
            Assert.Contains("TransformRotationY = 90", screen);
            Assert.Contains("TransformPositionY = 0.5", screen);
            Assert.Equal(90f, GameSession.Preview("Weapon_Crossbow").transform.localEulerAngles.y, 2);
        }
    }

    [Fact]
    public void EditsAreKeptAsADraftAndComeBackAfterARestart()
    {
        using (GameSession game = new GameSession())
        {
            // The draft is written on a delay: no file exists 0.3 seconds after the edit, but it
            // is there once 0.7 seconds have passed.
            game.Run("key F7", "click WeaponItem_0", "type DamageInput 77", "wait 0.3");
            string drafts = Path.Combine(game.ConfigFolder, "WeaponEditorDrafts.txt");
            Assert.False(File.Exists(drafts));
            game.Run("wait 0.4");
            Assert.True(File.Exists(drafts));
            // 78 is typed and the window closed with no wait, yet 78 comes back after the restart,
            // so closing writes the pending draft.
            game.Run("type DamageInput 78", "key F7");
            game.Restart();
            Assert.Contains("Loaded WeaponEditor drafts: 1", game.Log);
            Assert.Contains("DamageInput = 78", game.Run("key F7", "click WeaponItem_0", "screen"));
            Assert.Contains("[Draft] Restored saved editor draft for Weapon_Sword.", game.Log);
            // Reselecting the Sword and pressing Reload ignores the draft and shows the source
            // damage of 60.
            Assert.Contains("DamageInput = 60", game.Run("click WeaponItem_1", "click WeaponItem_0", "click ReloadProperties", "screen"));
        }
    }
}
