/*
 * Checks the funnel item: it comes from a recipe and from no loot pool, creating it gives the
 * right id and world sprite, and a funnel in the body's inventory appears in a pour minigame but
 * not in a syringe one. FunnelShown detects it by searching the minigame screen for a graphic
 * named FunnelLeftSide.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace RealisticLiquidTransfer.Tests;

public class FunnelTests : GameTest
{
    private static bool FunnelShown() =>
        MinigameBase.main.minigameScreen.GetComponentsInChildren<UnityEngine.UI.Graphic>().Any(g => g.gameObject.name == "FunnelLeftSide");

    [Fact]
    public void FunnelIsCraftedNotLootedAndIsCreatedWithItsSprites()
    {
        Assert.DoesNotContain(ItemLootPool.pool.Values, pool => pool.Contains(FunnelItem.Id));
        Recipe recipe = Recipes.recipes.Single(r => r.result.id == FunnelItem.Id);
        Assert.Same(FunnelItem.Sprite, recipe.resultSprite.Item1);

        GameObject funnel = Utils.Create(FunnelItem.Id, new GameObject("parent").transform);

        Assert.Equal(FunnelItem.Id, funnel.GetComponent<Item>().id);
        Assert.Same(ModSprites.GetFunnelWorldSprite(), funnel.GetComponent<SpriteRenderer>().sprite);
    }

    [Fact]
    public void ACarriedFunnelJoinsAPourButNotASyringeTransfer()
    {
        PlayerCamera.main.body.inventory.Add(Utils.Create(FunnelItem.Id, Vector2.zero, 0f).GetComponent<Item>());
        WaterContainerItem glass = Container("glass");
        PlayerCamera.main.StartLiquidTransfer(glass, Container("bottle", "water", 500f));
        Assert.True(FunnelShown());
        // The first minigame has to end before the second transfer, because a transfer started
        // while one is open is dropped.
        MinigameBase.main.EndMinigame();

        PlayerCamera.main.StartLiquidTransfer(Container("syringe"), glass);
        Assert.False(FunnelShown());
    }
}
