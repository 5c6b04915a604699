/*
 * Tests simulation rules that need no game scene: overlap between container outlines, density
 * lookup by liquid id, and drop separation with an enlarged drop radius. The class doesn't derive
 * from GameTest; it builds whatever Unity objects it needs directly and ticks a headless
 * LiquidSimulation by hand.
 */
using UnityEngine;
using Xunit;

namespace RealisticLiquidTransfer.Tests;

public class SimulationRuleTests
{
    /// <summary>
    /// Closed square of side 2 centred on the origin; the last point repeats the first to close the
    /// outline.
    /// </summary>
    private static readonly Vector2[] Square =
    {
        new Vector2(-1f, -1f), new Vector2(1f, -1f), new Vector2(1f, 1f), new Vector2(-1f, 1f), new Vector2(-1f, -1f),
    };

    [Fact]
    public void OutlinesCollideWhenTheyCrossOrOneHoldsTheOtherAndNotWhenApart()
    {
        Assert.True(ContainerShapeCollision.Overlaps(Square, Vector2.zero, 1f, 0f, Square, new Vector2(1.5f, 0f), 1f, 45f));
        Assert.True(ContainerShapeCollision.Overlaps(Square, Vector2.zero, 4f, 0f, Square, Vector2.zero, 1f, 0f));
        // Two side-2 squares with centres 2.5 apart leave a 0.5 gap, from x=1 to x=1.5.
        Assert.False(ContainerShapeCollision.Overlaps(Square, Vector2.zero, 1f, 0f, Square, new Vector2(2.5f, 0f), 1f, 0f));
        // A two-point outline, one segment from the origin to (1, 1) inside the square, is
        // reported as not overlapping.
        Assert.False(ContainerShapeCollision.Overlaps(new[] { Vector2.zero, Vector2.one }, Vector2.zero, 1f, 0f, Square, Vector2.zero, 1f, 0f));
    }

    [Fact]
    public void DensitiesFollowTheLiquidsIdsSoOilFloatsOnWaterAndKetchupSinks()
    {
        Assert.True(LiquidDensityCatalog.TryGetDensity("oil", out float oil));
        Assert.True(LiquidDensityCatalog.TryGetDensity("Clean_Water", out float water));
        // Ids in different forms, plain, capitalised with an underscore, and with a prefix, all
        // resolve; an unknown id returns false.
        Assert.True(LiquidDensityCatalog.TryGetDensity("liquidketchup", out float ketchup));
        Assert.True(oil < water && water < ketchup);
        Assert.False(LiquidDensityCatalog.TryGetDensity("unknownliquid", out _));
    }
    [Fact]
    public void SingleDropsOfAContainerWithEnlargedDropsPushApartAtTheirEnlargedSize()
    {
        RectTransform screen = new GameObject("Screen", typeof(RectTransform)).GetComponent<RectTransform>();
        screen.sizeDelta = new Vector2(800f, 600f);
        // An 800 by 600 screen holds a root with two container transforms, the second 250 to the
        // right of the first.
        RectTransform root = Child("Root", screen), first = Child("First", root), second = Child("Second", root);
        second.anchoredPosition = new Vector2(250f, 0f);
        Vector2[] cup = { new Vector2(-100f, 100f), new Vector2(-100f, -100f), new Vector2(100f, -100f), new Vector2(100f, 100f) };
        LiquidProfileEntry[] water = { new LiquidProfileEntry("water", 2f, Color.white) };
        // The multiplier of 2 enlarges the drops of the first container only.
        LiquidSimulation simulation = new LiquidSimulation(root, first, cup, null, 100f, second, cup, null, 100f,
            2f, 0f, water, null, headless: true, firstContainerDropRadiusMultiplier: 2f);
        LiquidDropSnapshot[] drops = simulation.CaptureDropSnapshots();
        // 24 apart: clear of each other at the base radius 9.5, overlapping at twice it.
        simulation.SetDropKinematicsForDiagnostics(drops[0].Id, new Vector2(-12f, -70f), Vector2.zero);
        simulation.SetDropKinematicsForDiagnostics(drops[1].Id, new Vector2(12f, -70f), Vector2.zero);

        // Thirty ticks at 1/60 s each run half a second of simulation.
        for (int i = 0; i < 30; i++) simulation.Tick(1f / 60f, false, Vector2.zero);

        drops = simulation.CaptureDropSnapshots();
        Assert.Equal(2, drops.Length);
        // Both drops survive, and their gap grows from 24 to over 34; at the base radius they
        // touch at 19 apart, so only the enlarged size pushes them that far.
        Assert.True(Vector2.Distance(drops[0].Position, drops[1].Position) > 34f);
    }

    private static RectTransform Child(string name, RectTransform parent)
    {
        RectTransform child = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
        // Passing false keeps the child's local layout values instead of preserving its world
        // position.
        child.SetParent(parent, false);
        return child;
    }
}
