/*
 * Drives the pour minigame between a glass and a bottle with simulated pointer input and checks
 * what Escape commits: the poured amount and spill loss, the no-liquid-loss setting, layered
 * liquids left as they were, the impact sound between two containers, and the gate on quick
 * transfer. Settings turned on in a test are turned off again in a finally block, so a failed
 * assertion can't leave them on for later tests.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace RealisticLiquidTransfer.Tests;

public class PourTests : GameTest
{
    /// <summary>Lifts the bottle beside the glass, tips it past level with the right mouse and holds it over the glass.</summary>
    private static void PourBottleIntoGlass()
    {
        // The same moves appear as text commands in MultiplayerTests.Pour, so a change here has to
        // be made there too; the positions assume where the minigame places these two containers,
        // and the frame counts per point belong to the gesture.
        Pointer(1046, 292, 1);
        Input.Press(KeyCode.Mouse0);
        Pointer(1046, 292, 1);
        Pointer(1046, 450, 3);
        Pointer(1046, 600, 3);
        Input.Release(KeyCode.Mouse0);
        Pointer(1150, 600, 1);
        Input.Press(KeyCode.Mouse1);
        Path((1150, 600), (1150, 650), (1150, 750), (1150, 850), (1150, 950), (1100, 1000), (1050, 1040));
        Input.Release(KeyCode.Mouse1);
        Pointer(1129, 1023, 1);
        Input.Press(KeyCode.Mouse0);
        Path((1129, 1023), (1100, 950), (1080, 880), (1060, 800), (1060, 740));
        Input.Release(KeyCode.Mouse0);
        Frames(180);
    }

    /// <summary>
    /// Counts texels with a nonzero red channel over every liquid surface graphic; a graphic
    /// without a Texture2D adds zero, so any positive total means some liquid was drawn.
    /// </summary>
    private static int DrawnLiquidPixels() =>
        MinigameBase.main.minigameScreen.GetComponentsInChildren<LiquidSurfaceGraphic>()
            .Sum(g => g.mainTexture is Texture2D t ? t.GetPixels32().Count(c => c.r > 0) : 0);

    [Fact]
    public void TippedBottlePoursIntoTheGlassAndEscapeCommitsIt()
    {
        WaterContainerItem glass = Container("glass");
        WaterContainerItem bottle = Container("bottle", "water", 500f);
        PlayerCamera.main.StartLiquidTransfer(glass, bottle);

        PourBottleIntoGlass();
        Assert.True(DrawnLiquidPixels() > 0);
        Escape();

        Assert.Null(MinigameBase.main.currentMinigame);
        Assert.InRange(glass.CurrentTotal, 1f, 250f);
        // Strictly less: the bottle lost more than the glass gained.
        Assert.True(bottle.CurrentTotal < 500f - glass.CurrentTotal, "spilled liquid is lost");
        // The glass ends with exactly one stack, and it is water.
        Assert.Equal("water", glass.stack.Single().liquidId);
    }

    [Fact]
    public void KnockingAPlasticBottleAgainstAMilkCartonPlaysOnlyTheCardboardImpact()
    {
        // The milk carton receives and the plastic water bottle is the source.
        PlayerCamera.main.StartLiquidTransfer(Container("milk"), Container("waterbottle", "water", 300f));

        Pointer(1121, 365, 1);
        Input.Press(KeyCode.Mouse0);
        // A sideways left drag knocks the bottle into the carton.
        Path((1121, 365), (1060, 365), (990, 365), (930, 365));
        Input.Release(KeyCode.Mouse0);

        // Collects the clip names of every playing source whose clip starts with
        // "ContainerImpact."; Assert.Single then fails if a second impact, such as the plastic
        // one, also plays.
        string[] impacts = Object.FindObjectsOfType<AudioSource>().Where(s => s.isPlaying && s.clip.name.StartsWith("ContainerImpact.")).Select(s => s.clip.name).ToArray();
        Assert.StartsWith("ContainerImpact.Cardboard.Strong.", Assert.Single(impacts));
    }

    [Fact]
    public void WithNoLiquidLossSpilledLiquidReturnsToTheSource()
    {
        Settings.Get<SettingBool>(NoLiquidLossSetting.Name).value = true;
        try
        {
            WaterContainerItem glass = Container("glass");
            WaterContainerItem bottle = Container("bottle", "water", 500f);
            PlayerCamera.main.StartLiquidTransfer(glass, bottle);

            PourBottleIntoGlass();
            Escape();

            Assert.True(glass.CurrentTotal > 0f);
            // With the setting on, nothing is lost: both totals still add up to 500 within one
            // decimal place.
            Assert.Equal(500f, glass.CurrentTotal + bottle.CurrentTotal, 1);
        }
        finally
        {
            Settings.Get<SettingBool>(NoLiquidLossSetting.Name).value = false;
        }
    }

    [Fact]
    public void EscapeWithoutPouringKeepsEveryLiquidTypeInItsContainer()
    {
        WaterContainerItem glass = Container("glass", "alcohol", 40f);
        WaterContainerItem bottle = Container("bottle", "water", 300f);
        // A second layer of oil goes into the bottle beside its water.
        bottle.stack.Add(new LiquidStack("oil", 100f));
        PlayerCamera.main.StartLiquidTransfer(glass, bottle);

        Frames(60);
        Escape();

        Assert.Equal(40f, glass.CurrentTotal, 1);
        // Amounts are summed per liquid id, so the check still holds however the stacks are split
        // or ordered.
        Assert.Equal(300f, bottle.stack.Where(s => s.liquidId == "water").Sum(s => s.amount), 1);
        Assert.Equal(100f, bottle.stack.Where(s => s.liquidId == "oil").Sum(s => s.amount), 1);
    }

    [Fact]
    public void QuickTransferRunsTheGameTransferOnlyWithTheSettingAndTheKey()
    {
        WaterContainerItem glass = Container("glass");
        WaterContainerItem bottle = Container("bottle", "water", 500f);
        // Shift is held for both combine calls: without the setting the first still opens the
        // minigame, which has to end before the second call.
        Input.Press(KeyCode.LeftShift);
        try
        {
            PlayerCamera.main.body.CombineItems(glass.GetComponent<Item>(), bottle.GetComponent<Item>());
            Assert.IsType<LiquidTransferMinigame>(MinigameBase.main.currentMinigame);
            MinigameBase.main.EndMinigame();

            Settings.Get<SettingBool>(UnlockQuickLiquidTransferSetting.Name).value = true;
            PlayerCamera.main.body.CombineItems(glass.GetComponent<Item>(), bottle.GetComponent<Item>());
        }
        finally
        {
            Input.Release(KeyCode.LeftShift);
            Settings.Get<SettingBool>(UnlockQuickLiquidTransferSetting.Name).value = false;
        }

        Assert.Null(MinigameBase.main.currentMinigame);
        // The game's own transfer leaves 250 in each container, and no minigame is open.
        Assert.Equal(250f, glass.CurrentTotal);
        Assert.Equal(250f, bottle.CurrentTotal);
    }

    [Fact]
    public void SettingsAreAddedWithTheirLabels()
    {
        Assert.Contains(Settings.settings, s => s.name == NoLiquidLossSetting.Name && s.category.ToString() == "Gameplay");
        // The label is looked up under "gameset" followed by the setting name.
        Assert.Equal(UnlockQuickLiquidTransferSetting.Label, Locale.GetOther("gameset" + UnlockQuickLiquidTransferSetting.Name));
    }
}
