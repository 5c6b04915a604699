/*
 * Base for the scene tests. The static field loads the plugin through the chainloader once per
 * test process, and each constructor ends any open minigame before GameStartup.Run builds a fresh
 * scene. The input helpers advance frames after each change: Pointer moves and waits, Path repeats
 * that per point, and Escape presses and releases across one frame. Parallel runs are turned off
 * because tests share the static main camera and minigame.
 */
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
        // Reading the field makes sure the plugin load has happened before the scene starts.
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

    protected static void Pointer(float x, float y, int frames = 2)
    {
        Input.mousePosition = new Vector3(x, y);
        Frames(frames);
    }

    /// <summary>Moves the pointer through the points, two frames at each.</summary>
    protected static void Path(params (float x, float y)[] points)
    {
        foreach ((float x, float y) in points) Pointer(x, y);
    }

    protected static void Escape()
    {
        Input.Press(KeyCode.Escape);
        Frames(1);
        Input.Release(KeyCode.Escape);
    }
}
