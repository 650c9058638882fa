/*
 * Drives a GameSession through scripted UI commands to check how the weapon editor saves, renames,
 * edits and deletes saved weapons. Each test opens the editor with key F7, selects a weapon
 * button, types into the inputs and clicks Save. It then checks the rendered screen text, the line
 * count of the saved-weapons file and the battle output. SaveSniper is the shared setup: it saves
 * WeaponItem_2 as Sniper with a given projectile damage and returns the screen. Each test builds
 * its own session inside a using block.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class SavingTests
{
    /// <summary>
    /// Counts one line per saved record and treats a missing file as zero, which the blank-name
    /// test relies on before anything has been saved.
    /// </summary>
    private static int SavedLines(GameSession game) { return File.Exists(game.SavedWeaponsFile) ? File.ReadAllLines(game.SavedWeaponsFile).Length : 0; }

    private static string SaveSniper(GameSession game, string damage)
    {
        // The weapon is selected before damage and name are typed, so the typed values go to that
        // selection. The trailing screen command makes the returned text the rendered screen.
        return game.Run("key F7", "click WeaponItem_2", "type ProjectileDamageInput " + damage, "type SaveWeaponNameInput Sniper", "click Save", "screen");
    }

    [Fact]
    public void SaveWritesTheRecordAndRegistersTheWeaponAtOnce()
    {
        using (GameSession game = new GameSession())
        {
            string screen = SaveSniper(game, "200");
            Assert.Contains("StatusText: Saved and registered: Sniper", screen);
            Assert.Contains("WeaponItem_4: Sniper", screen);
            // The save writes exactly one line, and the next assertion shows the weapon can fight
            // straight away, with no scene change.
            Assert.Equal(1, SavedLines(game));
            Assert.Contains("shot: Bolt(Clone) damage=200", game.Run("battle Sniper"));
        }
    }

    [Fact]
    public void ABlankNameIsRefusedAndWritesNothing()
    {
        using (GameSession game = new GameSession())
        {
            Assert.Contains("StatusText: Status: Type a name for the saved weapon first", game.Run("key F7", "click WeaponItem_0", "click Save", "screen"));
            Assert.Equal(0, SavedLines(game));
        }
    }

    [Fact]
    public void SavingAgainUnderTheSameNameUpdatesThatRecord()
    {
        using (GameSession game = new GameSession())
        {
            SaveSniper(game, "200");
            // The editor is still open from SaveSniper, so there is no F7 here. The lowercase name
            // still matches the existing record: the file stays at one line and the new damage of
            // 300 is the one used.
            game.Run("click WeaponItem_2", "type ProjectileDamageInput 300", "type SaveWeaponNameInput sniper", "click Save");
            Assert.Equal(1, SavedLines(game));
            Assert.Contains("shot: Bolt(Clone) damage=300", game.Run("battle Sniper"));
            // Saving a different source button under the same name also replaces the projectile,
            // so Bolt becomes CannonBall.
            game.Run("click WeaponItem_3", "type ProjectileDamageInput 66", "type SaveWeaponNameInput Sniper", "click Save");
            Assert.Contains("shot: CannonBall(Clone) damage=66", game.Run("battle Sniper"));
            // Five entries is the count StartTests sees with one saved weapon loaded, so three
            // saves under one name left a single registered entry.
            Assert.Equal(5, ContentDatabase.Instance().LandfallContentDatabase.m_weapons.Count);
        }
    }

    [Fact]
    public void PastTheLimitANewWeaponIsRefused()
    {
        // Builds 150 saved records numbered 1 to 150, which fills the limit that the refusal
        // message reports.
        string[] lines = Enumerable.Range(1, 150).Select(i => GameSession.SavedWeapon("Blade " + i, "Weapon_Sword", i, "{}")).ToArray();
        using (GameSession game = new GameSession(lines))
        {
            // A new name past the limit is refused, so the file stays at 150 lines and no battle
            // weapon exists for it.
            string screen = game.Run("key F7", "click WeaponItem_0", "type SaveWeaponNameInput One More", "click Save", "screen");
            Assert.Contains("Saved weapon limit reached (150)", screen);
            Assert.Equal(150, SavedLines(game));
            Assert.Contains("battle: no weapon One More", game.Run("battle One More"));
        }
    }

    [Fact]
    public void ASavedWeaponIsEditedInPlaceFromTheSavedList()
    {
        using (GameSession game = new GameSession())
        {
            SaveSniper(game, "200");
            // ShowSavedWeapons switches the list to saved records only, so the game's own Sword
            // button is no longer shown.
            string list = game.Run("click ShowSavedWeapons", "screen");
            Assert.Contains("WeaponItem_Saved_0: Sniper", list);
            Assert.DoesNotContain("WeaponItem_0: Sword", list);
            // 'bow' finds nothing while 'SNI' still finds Sniper, so the search ignores case.
            Assert.Contains("Message: No matching saved weapons", game.Run("type WeaponSearchInput bow", "screen"));
            Assert.Contains("WeaponItem_Saved_0: Sniper", game.Run("type WeaponSearchInput SNI", "screen"));

            string shown = game.Run("click WeaponItem_Saved_0", "screen");
            Assert.Contains("SaveWeaponNameInput = Sniper", shown);
            Assert.Contains("ProjectileDamageInput = 200", shown);
            // Saving a selected saved record under a new name renames it in place instead of
            // adding a second record.
            game.Run("type ProjectileDamageInput 250", "type SaveWeaponNameInput Sniper Mk2", "click Save");

            Assert.Equal(1, SavedLines(game));
            Assert.Equal(5, ContentDatabase.Instance().LandfallContentDatabase.m_weapons.Count);
            Assert.Contains("shot: Bolt(Clone) damage=250", game.Run("battle Sniper Mk2"));
            // The trailing newline stops 'Sniper Mk2' from matching, so only the old bare name has
            // to be gone.
            Assert.Contains("battle: no weapon Sniper\n", game.Run("battle Sniper"));
            Assert.Equal(new Color(0.045f, 0.145f, 0.225f, 1f), GameObject.Find("WeaponItem_Saved_0").GetComponent<Image>().color);
            Assert.Contains("ShowSavedWeapons: SAVED WEAPONS", game.Run("click ShowSavedWeapons", "screen"));
        }
    }

    [Fact]
    public void DeleteAsksForASecondClickThenRemovesTheWeapon()
    {
        using (GameSession game = new GameSession())
        {
            Assert.Contains("Select a saved weapon to delete", game.Run("key F7", "click DeleteSavedWeapon", "screen"));
            game.Run("key F7");
            SaveSniper(game, "200");
            // The first click only arms the deletion and asks for a second click within 3 seconds.
            Assert.Contains("Click DELETE again within 3 seconds", game.Run("click ShowSavedWeapons", "click WeaponItem_Saved_0", "click DeleteSavedWeapon", "screen"));
            // A second click inside that window deletes the record, empties the list and
            // unregisters the weapon.
            string screen = game.Run("click DeleteSavedWeapon", "screen");
            Assert.Contains("StatusText: Deleted saved weapon: Sniper", screen);
            Assert.Contains("Message: No saved weapons", screen);
            Assert.Equal(0, SavedLines(game));
            Assert.Contains("battle: no weapon Sniper", game.Run("battle Sniper"));
        }
    }

    [Fact]
    public void ASecondClickAfterTheDeadlineAsksAgain()
    {
        using (GameSession game = new GameSession())
        {
            SaveSniper(game, "200");
            // Waiting 3.2 seconds lets the 3-second window run out, so the next click asks again
            // instead of deleting, and the record stays.
            game.Run("click ShowSavedWeapons", "click WeaponItem_Saved_0", "click DeleteSavedWeapon", "wait 3.2");
            Assert.Contains("Click DELETE again within 3 seconds", game.Run("click DeleteSavedWeapon", "screen"));
            Assert.Equal(1, SavedLines(game));
        }
    }

    [Fact]
    public void ASceneChangeClosesTheEditorAndRegistersTheSavedWeaponsOnce()
    {
        using (GameSession game = new GameSession())
        {
            SaveSniper(game, "200");
            // Loading Battle closes the editor, so the search box is no longer drawn. It also
            // registers the saved weapons again, giving two log lines: one from the save and one
            // from the scene load.
            Assert.DoesNotContain("WeaponSearchInput", game.Run("scene Battle", "screen"));
            Assert.Equal(2, GameSession.Count(game.Log, "Registered saved weapon Sniper"));
            Assert.Contains("WeaponEditorButton: WEAPON EDITOR", game.Run("scene MainMenu", "screen"));
            string list = game.Run("key F7", "screen");
            // After returning to the main menu, Sniper appears once in both lists, so registering
            // again did not duplicate it.
            Assert.Equal(1, GameSession.Count(list, ": Sniper"));
            Assert.Equal(1, GameSession.Count(game.Run("click ShowSavedWeapons", "screen"), ": Sniper"));
            Assert.Contains("shot: Bolt(Clone) damage=200", game.Run("battle Sniper"));
        }
    }
}
