/*
 * Checks plugin start-up through GameSession: the log lines written on load, the main menu button,
 * and giving up when no menu container exists. It also covers loading saved weapon records passed
 * to the session constructor. GameSession.SavedWeapon builds one record from a name, a source
 * weapon key, a number and a JSON settings object. The battle command then reports the stats each
 * loaded weapon fights with. Bad lines and records whose source is not in the game are skipped
 * while the rest still load.
 */
using System.Collections;
using UnityEngine;
using Xunit;

public class StartTests
{
    [Fact]
    public void PluginStartsInTheMainMenuAndAddsItsButton()
    {
        using (GameSession game = new GameSession())
        {
            Assert.Contains("WeaponEditor 1.4.0 loaded", game.Log);
            Assert.Contains("Loaded WeaponEditor saved weapons: 0", game.Log);
            Assert.Contains("Loaded WeaponEditor drafts: 0", game.Log);
            Assert.Contains("Safe RangeWeaponWindUp.Start/Update guards installed.", game.Log);
            Assert.Contains("WeaponEditorButton: WEAPON EDITOR", game.Run("screen"));
        }
    }

    [Fact]
    public void BattleSceneHasNoMenuContainerAndThePluginGivesUpAfterItsTries()
    {
        using (GameSession game = new GameSession())
        {
            // After 39 seconds in Battle the plugin has not yet given up. By 41 seconds it has
            // logged the failure and draws no button.
            game.Run("scene Battle", "wait 39");
            Assert.DoesNotContain("Could not find the TABS main menu button container.", game.Log);
            game.Run("wait 2");
            Assert.Contains("Could not find the TABS main menu button container.", game.Log);
            Assert.DoesNotContain("WeaponEditorButton", game.Run("screen"));
        }
    }

    [Fact]
    public void SavedWeaponsFightWithTheirEditedValues()
    {
        using (GameSession game = new GameSession(
            GameSession.SavedWeapon("Fire Bow", "Weapon_Crossbow", 1, "{\"cooldown\":0.5,\"projectileDamage\":300,\"projectileSpeed\":90,\"projectileGravity\":1,\"projectileDrag\":0,\"applyProjectileSettings\":true}"),
            GameSession.SavedWeapon("Big Sword", "Weapon_Sword", 2, "{\"damage\":500,\"cooldown\":3,\"meleeForce\":999,\"overrideMeleeForce\":true}")))
        {
            string bow = game.Run("battle Fire Bow");
            // The bow's damage of 300 shows on its projectile's shot line, not on the weapon, and
            // with no melee force override the force shows '-'.
            Assert.Contains("battle: Fire Bow damage=0 cooldown=0.5 force=-", bow);
            Assert.Contains("shot: Bolt(Clone) damage=300 gravity=1 drag=0 speed=90", bow);
            Assert.Contains("battle: Big Sword damage=500 cooldown=3 force=999", game.Run("battle Big Sword"));
            // The game's own weapons stay as they were.
            Assert.Contains("shot: Bolt(Clone) damage=45 gravity=5 drag=0.1 speed=40", game.Run("battle Crossbow"));
        }
    }

    [Fact]
    public void ABadLineIsSkippedWithAWarningAndTheRestLoad()
    {
        // The first line is not valid base64, so only the Big Sword record counts as loaded.
        using (GameSession game = new GameSession("not base64 at all!", GameSession.SavedWeapon("Big Sword", "Weapon_Sword", 2, "{\"damage\":500}")))
        {
            Assert.Contains("Skipping invalid WeaponEditor saved weapons line", game.Log);
            Assert.Contains("Loaded WeaponEditor saved weapons: 1", game.Log);
            Assert.Contains("battle: Big Sword damage=500", game.Run("battle Big Sword"));
        }
    }

    [Fact]
    public void ARecordWhoseSourceIsNotInTheGameIsSkipped()
    {
        // Ghost names a source weapon the game lacks, so only 1 of the 2 records is registered.
        using (GameSession game = new GameSession(GameSession.SavedWeapon("Ghost", "Weapon_Missing", 3, "{}"), GameSession.SavedWeapon("Big Sword", "Weapon_Sword", 2, "{}")))
        {
            Assert.Contains("Saved weapon 'Ghost' skipped", game.Log);
            Assert.Contains("battle: no weapon Ghost", game.Run("battle Ghost"));
            Assert.Contains("Registered saved weapons: 1 of 2.", game.Log);
        }
    }

    [Fact]
    public void ASceneLoadRegistersAgainReusingTheSameCopies()
    {
        using (GameSession game = new GameSession(GameSession.SavedWeapon("Big Sword", "Weapon_Sword", 2, "{\"damage\":500}")))
        {
            IDictionary weapons = ContentDatabase.Instance().LandfallContentDatabase.m_weapons;
            // The copy is looked up under DatabaseID(9, 2), whose second part matches the number 2
            // given to the Big Sword record.
            object copy = weapons[new DatabaseID(9, 2)];
            game.Run("scene Battle");
            Assert.Equal(2, GameSession.Count(game.Log, "Registered saved weapon Big Sword"));
            Assert.Equal(5, weapons.Count);
            // The same reference after the Battle load, with the count still at 5, shows that
            // registering again reuses the existing copy instead of adding another.
            Assert.Same(copy, weapons[new DatabaseID(9, 2)]);
            Assert.Contains("battle: Big Sword damage=500", game.Run("battle Big Sword"));
        }
    }
}
