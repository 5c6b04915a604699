/*
 * Harmony prefix that replaces the game's liquid transfer between two containers with a
 * LiquidTransferMinigame, unless the quick-transfer bypass applies. It reads each container's
 * sprite name, capacity, current amount and liquid layers into plain values and passes them, with
 * both containers, to the minigame host. For a missing container the helpers return neutral
 * values: 0, an empty array or Unavailable.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace RealisticLiquidTransfer
{
    /// <summary>
    /// Returning false from the prefix means the game's own instant transfer never runs, unless the
    /// quick-transfer key is held with its setting on. Even when no minigame can start, nothing is
    /// transferred.
    /// </summary>
    [HarmonyPatch(typeof(PlayerCamera), "StartLiquidTransfer")]
    internal static class StartLiquidTransferPatch
    {
        /// <summary>
        /// Harmony binds these parameters by name, so wat1 and wat2 must match the patched method's
        /// parameter names; returning true lets the original run.
        /// </summary>
        [HarmonyPrefix]
        private static bool Prefix(WaterContainerItem wat1, WaterContainerItem wat2)
        {
            // Only with the setting on and the key bound to expanddesc held does the game's
            // original instant transfer run.
            if (UnlockQuickLiquidTransferSetting.IsEnabled && Input.GetKey(KeyBinds.GetBind("expanddesc")))
            {
                return true;
            }
            // Without a minigame host, or while another minigame is running, the request is
            // dropped and nothing starts.
            if (!MinigameBase.main)
            {
                return false;
            }
            if (MinigameBase.main.currentMinigame)
            {
                return false;
            }

            // Every value is read before StartMinigame, so the minigame receives the state from
            // the moment the transfer began.
            string firstSpriteName = GetContainerSpriteName(wat1, "first");
            string secondSpriteName = GetContainerSpriteName(wat2, "second");
            float firstCapacity = GetContainerCapacity(wat1, "first");
            float secondCapacity = GetContainerCapacity(wat2, "second");
            float firstAmount = GetContainerAmount(wat1, "first");
            float secondAmount = GetContainerAmount(wat2, "second");
            LiquidProfileEntry[] firstComposition = GetContainerComposition(wat1, "first");
            LiquidProfileEntry[] secondComposition = GetContainerComposition(wat2, "second");
            MinigameBase.main.StartMinigame(
                new LiquidTransferMinigame(wat1, firstSpriteName, firstCapacity, firstAmount, firstComposition,
                    wat2, secondSpriteName, secondCapacity, secondAmount, secondComposition),
                null);
            return false;
        }

        /// <summary>
        /// A missing container reads as empty instead of failing.
        /// </summary>
        internal static float GetContainerAmount(WaterContainerItem container, string containerLabel)
        {
            if (!container)
            {
                return 0f;
            }
            return container.CurrentTotal;
        }

        /// <summary>
        /// Copies valid layers, in stack order, into LiquidProfileEntry values with the liquid's
        /// colour. Layers that are null, have a blank id or have a zero, negative, NaN or infinite
        /// amount are skipped; a stack of water 100, null, milk 0 and coffee 50 yields two entries.
        /// </summary>
        internal static LiquidProfileEntry[] GetContainerComposition(WaterContainerItem container, string containerLabel)
        {
            if (!container || container.stack == null || container.stack.Count == 0)
            {
                return Array.Empty<LiquidProfileEntry>();
            }

            // The first pass counts valid layers so the array is sized exactly; the second pass
            // must apply the same filter, or the counts would not match.
            int entryCount = 0;
            foreach (LiquidStack layer in container.stack)
            {
                if (layer != null && !string.IsNullOrWhiteSpace(layer.liquidId)
                    && layer.amount > 0f && !float.IsNaN(layer.amount) && !float.IsInfinity(layer.amount))
                {
                    entryCount++;
                }
            }

            LiquidProfileEntry[] entries = new LiquidProfileEntry[entryCount];
            int entryIndex = 0;
            foreach (LiquidStack layer in container.stack)
            {
                if (layer == null || string.IsNullOrWhiteSpace(layer.liquidId)
                    || layer.amount <= 0f || float.IsNaN(layer.amount)
                    || float.IsInfinity(layer.amount))
                {
                    continue;
                }
                // White is used when the registry is missing or does not know the id.
                Color color = Color.white;
                if (Liquids.Registry != null
                    && Liquids.Registry.TryGetValue(layer.liquidId, out LiquidType liquid)
                    && liquid != null)
                {
                    color = liquid.color;
                }
                entries[entryIndex++] = new LiquidProfileEntry(layer.liquidId, layer.amount, color);
            }
            return entries;
        }

        internal static float GetContainerCapacity(WaterContainerItem container, string containerLabel)
        {
            if (!container)
            {
                return 0f;
            }
            return container.Capacity;
        }

        /// <summary>
        /// Syringe-type item ids map to syringe whatever they look like; otherwise the sprite name
        /// comes from the container's own SpriteRenderer or, failing that, one found by
        /// GetComponentInChildren. Unavailable is returned when no renderer with a sprite turns up
        /// or the container is missing.
        /// </summary>
        internal static string GetContainerSpriteName(WaterContainerItem container, string containerLabel)
        {
            if (!container)
            {
                return "Unavailable";
            }
            if (container.TryGetComponent(out Item item)
                && SyringeMinigameItemIds.Contains(item.id))
            {
                return "syringe";
            }

            SpriteRenderer renderer = container.GetComponent<SpriteRenderer>();
            if (!renderer || !renderer.sprite)
            {
                renderer = container.GetComponentInChildren<SpriteRenderer>();
            }
            if (!renderer || !renderer.sprite)
            {
                return "Unavailable";
            }
            return renderer.sprite.name;
        }

        /// <summary>
        /// Item ids are compared without regard to case, so Saline and saline both count.
        /// </summary>
        private static readonly HashSet<string> SyringeMinigameItemIds =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "morphine", "syringe", "opium", "heroin", "naloxone",
                "fentanyl", "ceftriaxone", "saline", "ringersolution"
            };
    }
}
