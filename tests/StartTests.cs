using System.Linq;
using HarmonyLib;
using Xunit;

namespace RealisticLiquidTransfer.Tests;

public class StartTests : GameTest
{
    [Fact]
    public void LoadedPluginPatchesTheGameAndTurnsATransferIntoTheMinigame()
    {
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

        PlayerCamera.main.StartLiquidTransfer(bottle, glass);

        Assert.Same(open, MinigameBase.main.currentMinigame);
        Assert.Equal(500f, bottle.CurrentTotal);
    }
}
