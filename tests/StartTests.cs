/*
 * Checks that loading the plugin patches the game's transfer start so it opens the minigame
 * without moving any liquid, that a second transfer while one is open changes nothing, and that a
 * receiving container whose sprite name ends in a bracketed number is drawn with the sprite of its
 * base name.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace RealisticLiquidTransfer.Tests;

public class StartTests : GameTest
{
    [Fact]
    public void LoadedPluginPatchesTheGameAndTurnsATransferIntoTheMinigame()
    {
        // Harmony's list of patched methods must include the transfer start.
        Assert.Contains(Harmony.GetAllPatchedMethods(), m => m.Name == "StartLiquidTransfer");
        WaterContainerItem glass = Container("glass");
        WaterContainerItem bottle = Container("bottle", "water", 500f);

        PlayerCamera.main.StartLiquidTransfer(glass, bottle);

        Assert.IsType<LiquidTransferMinigame>(MinigameBase.main.currentMinigame);
        Assert.Equal(0f, glass.CurrentTotal);
        Assert.Equal(500f, bottle.CurrentTotal);
    }

    [Fact]
    public void TransferWhileAMinigameIsOpenIsDropped()
    {
        WaterContainerItem glass = Container("glass");
        WaterContainerItem bottle = Container("bottle", "water", 500f);
        PlayerCamera.main.StartLiquidTransfer(glass, bottle);
        Minigame open = MinigameBase.main.currentMinigame;

        // The reversed transfer on the same containers is ignored: the open minigame stays and the
        // bottle keeps its 500.
        PlayerCamera.main.StartLiquidTransfer(bottle, glass);

        Assert.Same(open, MinigameBase.main.currentMinigame);
        Assert.Equal(500f, bottle.CurrentTotal);
    }
    [Fact]
    public void AContainerWhoseSpriteNameEndsInABracketedStateNumberIsDrawnWithItsFamilySprite()
    {
        WaterContainerItem cup = Container("glass");
        // A blank 32 by 32 sprite named "coffee (2)"; the ReceivingContainer image should show the
        // sprite ModSprites returns for "coffee".
        Sprite state = Sprite.Create(new Texture2D(32, 32), new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f));
        state.name = "coffee (2)";
        cup.GetComponent<SpriteRenderer>().sprite = state;

        PlayerCamera.main.StartLiquidTransfer(cup, Container("bottle", "water", 500f));

        Assert.Contains(Object.FindObjectsOfType<Image>(),
            image => image.gameObject.name == "ReceivingContainer" && image.sprite == ModSprites.GetSprite("coffee"));
    }
}
