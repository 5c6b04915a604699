/*
 * Hooks the funnel into the game with Harmony patches on its own setup and creation methods.
 * Postfixes on item and recipe setup call Register and RegisterRecipe; both return early when the
 * funnel is already present, so repeat calls add nothing. A loot-pool postfix strips the id after
 * the pools are built. Prefixes on the recipe sprite getter and on both Utils.Create overloads
 * step in only for the funnel id and otherwise let the game's code run. Create builds the world
 * object and calls Register first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RealisticLiquidTransfer
{
    internal static class FunnelItem
    {
        internal const string Id = "funnel";

        internal static Sprite Sprite => ModSprites.GetSprite("funnel-inventory");
        internal static Sprite TransferSprite => ModSprites.GetSprite(Id);

        internal static void Register()
        {
            if (Item.GlobalItems == null)
            {
                throw new InvalidOperationException("Game item definitions have not been initialized.");
            }

            // An existing entry named Funnel means registration already happened, so the method
            // returns. Any other name under this id is a clash, and it throws instead of
            // overwriting.
            if (Item.GlobalItems.TryGetValue(Id, out ItemInfo existingItem))
            {
                if (existingItem.fullName != "Funnel")
                {
                    throw new InvalidOperationException("Item ID 'funnel' is already registered.");
                }
                return;
            }

            var itemInfo = new ItemInfo
            {
                fullName = "Funnel",
                description = "A funnel for transferring liquids.",
                category = "custom",
                weight = 0.1f,
                value = 1,
                combineable = false,
                untradeable = true
            };
            itemInfo.SetTags();
            Item.GlobalItems.Add(Id, itemInfo);
        }

        internal static void RegisterRecipe()
        {
            if (Recipes.recipes == null)
            {
                throw new InvalidOperationException("Game recipes have not been initialized.");
            }
            // Matching on the result id stops repeated SetUpRecipes calls from adding duplicate
            // funnel recipes.
            if (Recipes.recipes.Any(recipe => recipe.result?.id == Id))
            {
                return;
            }

            Recipes.recipes.Add(new Recipe
            {
                INT = 6,
                result = new RecipeResult { id = Id },
                items = new List<RecipeItem>
                {
                    new(0f) { specific = true, specificId = "plasticchunk" },
                    new(0f) { quality = new CraftingQuality("cutting"), minimumCondition = 0f, destroyItem = false },
                    new(10f) { specific = true, specificId = "biochem", isLiquid = true }
                },
                category = Recipes.RecipeCategory.Items
            });
        }

        internal static GameObject Create(Vector2 position, float rotation)
        {
            Register();

            var item = new GameObject(Id);
            item.transform.SetPositionAndRotation(position, Quaternion.Euler(0f, 0f, rotation));
            // NameToLayer returns -1 when no layer has that name; the object then keeps its
            // default layer.
            int itemLayer = LayerMask.NameToLayer("Item");
            if (itemLayer >= 0)
            {
                item.layer = itemLayer;
            }

            var sprite = ModSprites.GetFunnelWorldSprite();
            item.AddComponent<SpriteRenderer>().sprite = sprite;
            item.AddComponent<Rigidbody2D>();

            Bounds spriteBounds = sprite.bounds;
            Vector2 extents = spriteBounds.extents;
            const float outletWidthRatio = 0.25f;
            const float outletColumnHeightRatio = 0.5555556f;
            var bowlCollider = item.AddComponent<BoxCollider2D>();
            // The bowl box spans the full width and is pinned to the sprite's top; the outlet box
            // spans a quarter of the width and is pinned to its bottom. Each is 0.5555556 of the
            // height, so together they overlap. For bounds of 1 by 1.8, each box is 1 tall, the
            // offsets are 0.9-0.5 = 0.4 and -0.4, and they share a 0.2 band in the middle.
            bowlCollider.size = new Vector2(spriteBounds.size.x, spriteBounds.size.y * outletColumnHeightRatio);
            bowlCollider.offset = new Vector2(0f, extents.y - bowlCollider.size.y * 0.5f);
            var outletCollider = item.AddComponent<BoxCollider2D>();
            outletCollider.size = new Vector2(
                spriteBounds.size.x * outletWidthRatio,
                spriteBounds.size.y * outletColumnHeightRatio);
            outletCollider.offset = new Vector2(0f, -extents.y + outletCollider.size.y * 0.5f);

            var itemComponent = item.AddComponent<Item>();
            itemComponent.id = Id;
            return item;
        }

        internal static GameObject Create(Transform parent)
        {
            var item = Create(parent.position, parent.eulerAngles.z);
            // worldPositionStays true keeps the pose copied from the parent, so the funnel isn't
            // offset a second time by the parent's transform.
            item.transform.SetParent(parent, true);
            return item;
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(ItemLootPool), "InitializePool")]
    internal static class FunnelLootPoolPatch
    {
        [HarmonyLib.HarmonyPostfix]
        private static void Postfix()
        {
            // List.Remove drops only the first funnel entry from each pool list and does nothing
            // to lists without one.
            foreach (System.Collections.Generic.List<string> pool in ItemLootPool.pool.Values)
            {
                pool.Remove(FunnelItem.Id);
            }
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Item), "SetupItems")]
    internal static class FunnelItemRegistrationPatch
    {
        [HarmonyLib.HarmonyPostfix]
        private static void Postfix()
        {
            FunnelItem.Register();
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Recipes), "SetUpRecipes")]
    internal static class FunnelRecipeRegistrationPatch
    {
        [HarmonyLib.HarmonyPostfix]
        private static void Postfix()
        {
            FunnelItem.RegisterRecipe();
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Recipe), nameof(Recipe.resultSprite), HarmonyLib.MethodType.Getter)]
    internal static class FunnelRecipeSpritePatch
    {
        [HarmonyLib.HarmonyPrefix]
        private static bool Prefix(Recipe __instance, ref (Sprite, Color) __result)
        {
            if (__instance.result?.id != FunnelItem.Id)
            {
                return true;
            }

            __result = (FunnelItem.Sprite, Color.white);
            return false;
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Utils), nameof(Utils.Create), new Type[] { typeof(string), typeof(Vector2), typeof(float) })]
    internal static class FunnelWorldCreationPatch
    {
        [HarmonyLib.HarmonyPrefix]
        private static bool Prefix(string id, Vector2 pos, float rot, ref GameObject __result)
        {
            if (id != FunnelItem.Id)
            {
                return true;
            }

            __result = FunnelItem.Create(pos, rot);
            return false;
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Utils), nameof(Utils.Create), new Type[] { typeof(string), typeof(Transform) })]
    internal static class FunnelParentedCreationPatch
    {
        [HarmonyLib.HarmonyPrefix]
        private static bool Prefix(string id, Transform trans, ref GameObject __result)
        {
            if (id != FunnelItem.Id)
            {
                return true;
            }

            __result = FunnelItem.Create(trans);
            return false;
        }
    }
}
