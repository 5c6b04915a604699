using UnityEngine;
using Xunit;

namespace RealisticLiquidTransfer.Tests;

public class SimulationRuleTests
{
    private static readonly Vector2[] Square =
    {
        new Vector2(-1f, -1f), new Vector2(1f, -1f), new Vector2(1f, 1f), new Vector2(-1f, 1f), new Vector2(-1f, -1f),
    };

    [Fact]
    public void OutlinesCollideWhenTheyCrossOrOneHoldsTheOtherAndNotWhenApart()
    {
        Assert.True(ContainerShapeCollision.Overlaps(Square, Vector2.zero, 1f, 0f, Square, new Vector2(1.5f, 0f), 1f, 45f));
        Assert.True(ContainerShapeCollision.Overlaps(Square, Vector2.zero, 4f, 0f, Square, Vector2.zero, 1f, 0f));
        Assert.False(ContainerShapeCollision.Overlaps(Square, Vector2.zero, 1f, 0f, Square, new Vector2(2.5f, 0f), 1f, 0f));
        Assert.False(ContainerShapeCollision.Overlaps(new[] { Vector2.zero, Vector2.one }, Vector2.zero, 1f, 0f, Square, Vector2.zero, 1f, 0f));
    }

    [Fact]
    public void DensitiesFollowTheLiquidsIdsSoOilFloatsOnWaterAndKetchupSinks()
    {
        Assert.True(LiquidDensityCatalog.TryGetDensity("oil", out float oil));
        Assert.True(LiquidDensityCatalog.TryGetDensity("Clean_Water", out float water));
        Assert.True(LiquidDensityCatalog.TryGetDensity("liquidketchup", out float ketchup));
        Assert.True(oil < water && water < ketchup);
        Assert.False(LiquidDensityCatalog.TryGetDensity("unknownliquid", out _));
    }
}
