/*
 * Tests attaching extra mesh parts to the preview weapon and editing them through the inspector
 * and the gizmo handles. It also covers orbiting the preview and recolouring or hiding material
 * slots in the Color tab. Parts are found as direct children of the preview named with the
 * __WeaponEditorPart__ prefix. In the explorer their rows sit under the weapon, whose own row is
 * 0. Saves and drafts are checked after a restart by finding the rebuilt weapon under its save
 * name.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

public class ModelPartTests
{
    /// <summary>
    /// Iterating a Transform yields only its immediate children, so parts nested deeper are not
    /// counted.
    /// </summary>
    private static List<Transform> Parts(GameObject root)
    {
        return root.transform.Cast<Transform>().Where(t => t.name.StartsWith("__WeaponEditorPart__")).ToList();
    }

    [Fact]
    public void APickedMeshIsAttachedListedEditedAndDeleted()
    {
        using (GameSession game = new GameSession())
        {
            string picker = game.Run("key F7", "click WeaponItem_2", "click AddModelPart", "screen");
            // The picker opens unfiltered, listing each mesh part with its owner, name and kind.
            Assert.Contains("ModelPartPickerCount: Showing 8 of 8 mesh parts", picker);
            Assert.Contains(": Crossbow / LimbL  [STATIC MESH: CrossbowLimb]", picker);
            // LimbR must not appear anywhere in the list after the count line, although LimbL
            // does.
            Assert.DoesNotContain("LimbR", picker.Split("ModelPartPickerCount")[1]);
            Assert.Contains(": Hammer / HammerHead  [SKINNED / CLOTHING: HammerHeadSkinned]", picker);
            // A two-word search matches across the owner and the part name.
            Assert.Contains("ModelPartChoice_0: Crossbow / LimbL", game.Run("type ModelPartPickerSearch crossbow limb", "screen"));
            Assert.Contains("Rescan found 8 mesh parts", game.Run("click ModelPartPickerRescan", "screen"));

            // Choosing a mesh attaches it and adds it as an indented child row under the weapon.
            Assert.Contains("ExplorerRow_1:   └ LimbL", game.Run("click ModelPartChoice_0", "screen"));
            // Apply keeps exactly one LimbL row, so the part is not attached twice.
            Assert.Equal(1, GameSession.Count(game.Run("click ApplyProperties", "screen"), "└ LimbL"));
            Transform part = Parts(GameSession.Preview("Weapon_Crossbow")).Single();
            Assert.True(part.GetComponent<MeshRenderer>().enabled);
            // Selecting the weapon row and then the part row puts the part in the inspector, so
            // the typed position and rotation land on it.
            game.Run("click ExplorerRow_0", "click ExplorerRow_1", "type TransformPositionX 0.3", "type TransformRotationZ 45");
            Assert.Equal(0.3f, part.localPosition.x, 3);
            Assert.Equal(45f, part.localEulerAngles.z, 2);
            Assert.Contains("TransformPositionX = 0", game.Run("click TransformReset", "screen"));

            // Blade is added second, and NextModelPart steps the selection back to LimbL, so the
            // delete removes LimbL.
            game.Run("click AddModelPart", "click ModelPartChoice_6");
            Assert.Equal(2, Parts(GameSession.Preview("Weapon_Crossbow")).Count);
            Assert.Contains("Selected part: LimbL", game.Run("click NextModelPart", "screen"));
            game.Run("click TransformDeletePart");
            // A part's object name is the prefix, the mesh name, then |#| and more data, so the
            // remaining part reads Blade.
            Assert.Equal("Blade", Parts(GameSession.Preview("Weapon_Crossbow")).Single().name.Split("|#|")[0].Substring("__WeaponEditorPart__".Length));
        }
    }

    [Fact]
    public void DeleteIsOffForTheWeaponItself()
    {
        using (GameSession game = new GameSession())
        {
            // With row 0, the weapon itself, selected there is no delete button, so the click
            // reports it missing and both the part and the preview remain.
            string output = game.Run("key F7", "click WeaponItem_2", "click AddModelPart", "click ModelPartChoice_0", "click ExplorerRow_0", "click TransformDeletePart");
            Assert.Contains("no button TransformDeletePart", output);
            Assert.Single(Parts(GameSession.Preview("Weapon_Crossbow")));
            Assert.NotNull(GameSession.Preview("Weapon_Crossbow"));
        }
    }

    [Fact]
    public void AScaleTypedAsZeroIsHeldInBounds()
    {
        using (GameSession game = new GameSession())
        {
            // A zero scale becomes 1 rather than a tiny value, and 5000000 is held to the 1000000
            // cap.
            game.Run("key F7", "click WeaponItem_2", "click AddModelPart", "click ModelPartChoice_0", "type TransformScaleX 0", "type TransformScaleY 5000000");
            Transform part = Parts(GameSession.Preview("Weapon_Crossbow")).Single();
            Assert.Equal(1f, part.localScale.x);
            Assert.Equal(1000000f, part.localScale.y);
        }
    }

    [Fact]
    public void NoMoreThanEightyPartsAreAttached()
    {
        using (GameSession game = new GameSession())
        {
            game.Run("key F7", "click WeaponItem_0");
            // Eighty adds succeed, and the 81st reports the limit and leaves the count at 80.
            for (int i = 0; i < 80; i++) game.Run("click AddModelPart", "click ModelPartChoice_6");
            Assert.Contains("Part limit reached (80)", game.Run("click AddModelPart", "click ModelPartChoice_6", "screen"));
            Assert.Equal(80, Parts(GameSession.Preview("Weapon_Sword")).Count);
        }
    }

    [Fact]
    public void PartsAreKeptInTheDraftAndASavedWeaponIsRebuiltWithThem()
    {
        using (GameSession game = new GameSession())
        {
            // Closing with F7 after the save writes the draft, which names the picked mesh.
            game.Run("key F7", "click WeaponItem_0", "click AddModelPart", "click ModelPartChoice_4", "type TransformPositionY 0.8", "type SaveWeaponNameInput Spiked", "click Save", "key F7");
            Assert.Contains("HammerHeadSkinned", game.Decoded("WeaponEditorDrafts.txt"));
            game.Restart();
            GameObject saved = GameObject.Find("Spiked");
            // After the restart the saved weapon Spiked is rebuilt with its one part, its position
            // and a resolved mesh.
            Transform part = Parts(saved).Single();
            Assert.Equal(0.8f, part.localPosition.y, 3);
            Assert.NotNull(part.GetComponent<MeshFilter>().sharedMesh);
        }
    }

    [Fact]
    public void GizmoHandlesMoveTurnAndScaleThePart()
    {
        using (GameSession game = new GameSession())
        {
            game.Run("key F7", "click WeaponItem_2", "click AddModelPart", "click ModelPartChoice_0", "click ExplorerRow_1");
            Transform part = Parts(GameSession.Preview("Weapon_Crossbow")).Single();
            // The X handle moves the part only along X: x grows while y stays at zero.
            Assert.Contains("TransformPositionX = 0.", game.Run("drag Axis_X_Handle 40 0", "screen"));
            Assert.True(part.localPosition.x > 0.01f);
            Assert.Equal(0f, part.localPosition.y, 3);
            // In rotate mode a 40-pixel drag on the Y ring turns the part to 32 degrees.
            Assert.Contains("TransformRotationY = 32", game.Run("click GizmoModeRotate", "drag Rotate_Y_0 40 0", "screen"));
            float before = part.localScale.x;
            game.Run("click GizmoModeScale", "drag ScaleHandle_Uniform 40 0");
            Assert.True(part.localScale.x > before * 1.3f);
        }
    }

    [Fact]
    public void DraggingThePreviewOrbitsTheStageWithPitchHeld()
    {
        using (GameSession game = new GameSession())
        {
            // A 100-pixel sideways drag turns the stage 45 degrees about Y.
            game.Run("key F7", "click WeaponItem_0", "drag WeaponPreviewImage 100 0");
            Transform stage = GameObject.Find("WeaponEditorPreviewStage").transform;
            Assert.Equal(45f, stage.localEulerAngles.y, 2);
            // The 1000-pixel right-button drag does not carry the pitch all the way, and the stage
            // stops at 75 degrees on X.
            game.Run("drag WeaponPreviewImage 0 -1000 right");
            Assert.Equal(75f, stage.localEulerAngles.x, 2);
        }
    }

    [Fact]
    public void TheColorLabRecoloursAMaterialSlotAndHidesAPart()
    {
        using (GameSession game = new GameSession())
        {
            string lab = game.Run("key F7", "click WeaponItem_1", "click TabColor", "screen");
            // Each slot is listed as renderer, material and slot index, and slots without a colour
            // property are marked not tintable.
            Assert.Contains("MaterialChoice_0: Shaft  /  Wood  [0]", lab);
            Assert.Contains("MaterialChoice_1: Shaft  /  Runes  [1]  (not tintable)", lab);
            Assert.Contains("MaterialChoice_2: HammerHead  /  Iron  [0]", lab);

            // With brightness 0.75 and this palette colour, the expected red is 0.2 times 3.1623,
            // and the emission keyword is turned on.
            game.Run("click MaterialChoice_0", "slide ColorBrightnessSlider 0.75", "click MaterialChoice_Palette_112");
            Material wood = GameSession.Preview("Weapon_Hammer").transform.Find("Shaft").GetComponent<Renderer>().sharedMaterials[0];
            Assert.Equal(new Color(0.2f * 3.1623f, 0f, 0f, 1f).r, wood.GetColor("_Color").r, 2);
            Assert.True(wood.IsKeywordEnabled("_EMISSION"));
            // The database weapon's Shaft material keeps its source colour, so the preview has a
            // separate material.
            Assert.Equal(new Color(0.45f, 0.3f, 0.15f), ContentDatabase.Instance().LandfallContentDatabase.m_weapons[new DatabaseID(0, 2)].transform.Find("Shaft").GetComponent<Renderer>().sharedMaterials[0].color);

            // Hiding the selected renderer disables it on the preview, and the saved Ember keeps
            // both the colour and the hidden renderer.
            game.Run("click ToggleSelectedRendererInvisible");
            Assert.False(GameSession.Preview("Weapon_Hammer").transform.Find("Shaft").GetComponent<Renderer>().enabled);
            game.Run("click ColorPickerClose", "type SaveWeaponNameInput Ember", "click Save");
            Material saved = GameObject.Find("Ember").transform.Find("Shaft").GetComponent<Renderer>().sharedMaterials[0];
            Assert.Equal(0.2f * 3.1623f, saved.GetColor("_Color").r, 2);
            Assert.False(GameObject.Find("Ember").transform.Find("Shaft").GetComponent<Renderer>().enabled);
        }
    }

    [Fact]
    public void ASlotThatCannotBeTintedIsLeftAlone()
    {
        using (GameSession game = new GameSession())
        {
            // A slot with no supported colour property is reported and left unchanged.
            string screen = game.Run("key F7", "click WeaponItem_1", "click TabColor", "click MaterialChoice_1", "click MaterialChoice_Palette_112", "screen");
            Assert.Contains("has no supported color property", screen);
            Material runes = GameSession.Preview("Weapon_Hammer").transform.Find("Shaft").GetComponent<Renderer>().sharedMaterials[1];
            Assert.False(runes.HasProperty("_Color"));
            // Closing the picker and the editor writes the draft, whose partColors list stays
            // empty because no colour was recorded for the slot.
            Assert.Contains("\"partColors\":[]", game.Run("click ColorPickerClose", "key F7") + game.Decoded("WeaponEditorDrafts.txt"));
        }
    }
}
