/*
 * Drives the drain and syringe paths of the liquid transfer through simulated pointer input. A
 * container released over the drain opens the transfer minigame when the body's inventory holds
 * it, and otherwise ends with no minigame open and the container already empty. Each test runs in
 * the fresh scene the GameTest constructor builds, steers the pointer with Path and Frames, and
 * checks amounts after Escape closes the minigame.
 */
using UnityEngine;
using Xunit;

namespace RealisticLiquidTransfer.Tests;

public class DrainAndSyringeTests : GameTest
{
    /// <summary>
    /// Puts the camera mid-drag with the item, then aims the pointer at the drain's position plus
    /// half the screen size, so a drain at the world origin lands at the screen centre. The
    /// dragging handler runs before the release handler, each with its own raycast of that pointer
    /// position.
    /// </summary>
    private static void ReleaseOverDrain(Item item)
    {
        PlayerCamera camera = PlayerCamera.main;
        camera.dragItem = item;
        camera.dragImage.enabled = true;
        Input.mousePosition = (Vector2)camera.liquidDrainObject.transform.position + GameStartup.ScreenSize * 0.5f;
        camera.HandleWhileDragging(GameStartup.RaycastAll());
        camera.HandleReleaseDragging(GameStartup.RaycastAll());
    }

    [Fact]
    public void ReleasingAHeldContainerOverTheDrainOpensTheDrainAndTippingItPoursItOut()
    {
        WaterContainerItem bottle = Container("bottle", "water", 500f);
        // Holding the bottle in the inventory is what makes the release open the minigame; the
        // next test leaves this out and gets the immediate drain.
        PlayerCamera.main.body.inventory.Add(bottle.GetComponent<Item>());

        ReleaseOverDrain(bottle.GetComponent<Item>());
        Assert.Equal(Locale.GetOther(DrainReleasePrompt.LocaleKey), PlayerCamera.main.radialText.text);
        Assert.IsType<LiquidTransferMinigame>(MinigameBase.main.currentMinigame);
        // The release consumes the drag, so the camera no longer holds an item.
        Assert.Null(PlayerCamera.main.dragItem);

        Path((1000, 292));
        Input.Press(KeyCode.Mouse1);
        // The right button held along this curve tips the bottle, and 200 frames give the liquid
        // time to run out before Escape.
        Path((1000, 292), (1000, 350), (1100, 450), (1050, 550), (950, 600), (850, 600), (750, 550), (700, 450));
        Input.Release(KeyCode.Mouse1);
        Frames(200);
        Escape();

        Assert.Null(MinigameBase.main.currentMinigame);
        // All 500 has left the bottle.
        Assert.Equal(0f, bottle.CurrentTotal);
    }

    [Fact]
    public void AContainerTheBodyDoesNotHoldIsDrainedByTheGameAtOnce()
    {
        WaterContainerItem bottle = Container("bottle", "water", 500f);

        ReleaseOverDrain(bottle.GetComponent<Item>());

        Assert.Null(MinigameBase.main.currentMinigame);
        Assert.Equal(0f, bottle.CurrentTotal);
    }

    [Fact]
    public void RaisingThePlungerWithTheNeedleInTheLiquidDrawsItIntoTheSyringe()
    {
        // The syringe receives and the glass is the source, matching the order StartLiquidTransfer
        // is given.
        WaterContainerItem syringe = Container("syringe");
        WaterContainerItem glass = Container("glass", "water", 200f);
        PlayerCamera.main.StartLiquidTransfer(syringe, glass);
        Assert.Contains("plunger", MinigameBase.main.minigameScreen.GetComponentInChildren<UnityEngine.UI.Text>().text);

        Input.mousePosition = new Vector3(842, 300);
        Input.Press(KeyCode.Mouse0);
        // The first left drag lifts the syringe, carries it across and lowers it toward the glass;
        // the second drag grabs higher up and pulls upward to raise the plunger.
        Path((842, 300), (842, 450), (842, 600), (842, 843), (930, 843), (1029, 843), (1029, 700), (1029, 600), (1029, 543));
        Input.Release(KeyCode.Mouse0);
        Frames(1);
        Input.mousePosition = new Vector3(1029, 792);
        Input.Press(KeyCode.Mouse0);
        Path((1029, 792), (1029, 850), (1029, 900), (1029, 950));
        Frames(60);
        Input.Release(KeyCode.Mouse0);
        Frames(60);
        Escape();

        // Only a small draw is expected, and the sum check within one decimal place shows no
        // liquid went missing between the two containers.
        Assert.InRange(syringe.CurrentTotal, 1f, 10f);
        Assert.Equal(200f, syringe.CurrentTotal + glass.CurrentTotal, 1);
    }
}
