using System.Collections.Generic;
using BepInEx.Bootstrap;
using RealisticLiquidTransfer;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RealisticLiquidTransfer.Tests;

/// <summary>Loads the plug-in once as the loader does, then starts a fresh game scene per test.</summary>
public abstract class GameTest
{
    private static readonly object Loaded = Chainloader.LoadPlugins(typeof(Plugin).Assembly);

    protected GameTest()
    {
        _ = Loaded;
        if (MinigameBase.main && MinigameBase.main.currentMinigame) MinigameBase.main.EndMinigame();
        GameStartup.Run();
    }

    protected static WaterContainerItem Container(string id, string liquid = null, float amount = 0f) =>
        GameStartup.Spawn(id, liquid, amount).GetComponent<WaterContainerItem>();

    protected static void Frames(int count)
    {
        for (int i = 0; i < count; i++) GameStartup.Frame();
    }
}
