/*
 * Harmony prefixes and postfixes turn the game's instant liquid pouring into a minigame. A combine
 * of two liquid containers, if not sent back to the original, calls StartLiquidTransfer. Its
 * prefix snapshots sprite name, capacity, amount and composition of both containers and starts a
 * LiquidTransferMinigame. Dragging a filled container over the drain object shows a release
 * prompt, and releasing it starts a one-container minigame. Escape commits the transfer and ends
 * the minigame, and the EndMinigame prefix restores the hand. Two Gameplay settings are injected
 * into the default settings list, labelled through a Locale.GetOther postfix, and read on each
 * use.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RealisticLiquidTransfer
{
    internal static class UnlockQuickLiquidTransferSetting
    {
        internal const string Name = "realliquidtransfer.unlockquickliquidtransfer";
        internal const string Label = "[Liquid] Unlock quick liquid transfer (with Shift)";
        internal const string Description = "Allow holding the expand descriptions key while combining containers to transfer liquid immediately.";

        /// <summary>
        /// Reads the setting on every access, so changes take effect at once. It throws when
        /// LiquidTransferSettingsPatch has not added the setting to the game's defaults.
        /// </summary>
        internal static bool IsEnabled
        {
            get
            {
                SettingBool setting = Settings.Get<SettingBool>(Name);
                if (setting == null)
                {
                    throw new InvalidOperationException(
                        "The 'realliquidtransfer.unlockquickliquidtransfer' Gameplay setting was not registered.");
                }

                return setting.value;
            }
        }
    }

    [HarmonyPatch(typeof(PlayerCamera), "StartLiquidTransfer")]
    internal static class StartLiquidTransferPatch
    {
        /// <summary>
        /// An item whose id is in this set, compared without regard to case, is reported as sprite
        /// "syringe" by GetContainerSpriteName. That marks the transfer as a syringe transfer,
        /// whatever the item's real sprite.
        /// </summary>
        private static readonly HashSet<string> SyringeMinigameItemIds = new HashSet<string>(
            StringComparer.OrdinalIgnoreCase)
        {
            "morphine",
            "syringe",
            "opium",
            "heroin",
            "naloxone",
            "fentanyl",
            "ceftriaxone",
            "saline",
            "ringersolution"
        };

        /// <summary>
        /// Always returns false, so the game's own StartLiquidTransfer never runs. With no minigame
        /// host, or with a minigame already open, the request is dropped and nothing is poured.
        /// </summary>
        [HarmonyPrefix]
        private static bool Prefix(WaterContainerItem wat1, WaterContainerItem wat2)
        {
            if (!MinigameBase.main)
            {
                return false;
            }

            if (MinigameBase.main.currentMinigame)
            {
                return false;
            }

            // Every value is captured once, before the minigame starts, so the minigame begins
            // from this snapshot.
            string firstSprite = GetContainerSpriteName(wat1, "first");
            string secondSprite = GetContainerSpriteName(wat2, "second");
            float firstCapacity = GetContainerCapacity(wat1, "first");
            float secondCapacity = GetContainerCapacity(wat2, "second");
            float firstAmount = GetContainerAmount(wat1, "first");
            float secondAmount = GetContainerAmount(wat2, "second");
            LiquidProfileEntry[] firstProfile = GetContainerComposition(wat1, "first");
            LiquidProfileEntry[] secondProfile = GetContainerComposition(wat2, "second");

            Body body = PlayerCamera.main ? PlayerCamera.main.body : null;
            // Either side being a syringe counts, so a syringe as receiver also turns off the
            // funnel mode.
            bool isSyringeTransfer = string.Equals(firstSprite, "syringe", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(secondSprite, "syringe", StringComparison.OrdinalIgnoreCase);
            // Only the first container is tested for these ids.
            bool usesBuiltInContainerTube = wat1 && wat1.TryGetComponent<Item>(out Item sourceItem) &&
                (string.Equals(sourceItem.id, "minibarrel", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(sourceItem.id, "bowlofcereal", StringComparison.OrdinalIgnoreCase));
            Item funnel = null;
            // Realistic mode needs all of these: no syringe, no built-in tube, a player body, and
            // a funnel found on that body. Example: a glass poured into a bottle with a funnel
            // carried gives true. A syringe gives false even when a funnel is carried.
            bool usesRealisticTransfer = !isSyringeTransfer && !usesBuiltInContainerTube && body &&
                body.FindByIdThorough("funnel", ref funnel);

            MinigameBase.main.StartMinigame(
                new LiquidTransferMinigame(
                    wat1,
                    firstSprite,
                    firstCapacity,
                    firstAmount,
                    firstProfile,
                    wat2,
                    secondSprite,
                    secondCapacity,
                    secondAmount,
                    secondProfile,
                    usesRealisticTransfer),
                null
            );
            return false;
        }

        /// <summary>
        /// A missing or destroyed container reads as empty, not as an error.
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
        /// Two passes over the stack: the first counts the valid entries so the array has the exact
        /// size, and the second fills it. Both passes must use the same filter, or the index runs
        /// past the array or leaves null slots. Example: a stack of water 0.5, null, and juice 0
        /// gives one entry.
        /// </summary>
        internal static LiquidProfileEntry[] GetContainerComposition(WaterContainerItem container, string containerLabel)
        {
            if (!container || container.stack == null || container.stack.Count == 0)
            {
                return Array.Empty<LiquidProfileEntry>();
            }

            int count = 0;
            foreach (LiquidStack liquid in container.stack)
            {
                if (liquid == null || string.IsNullOrWhiteSpace(liquid.liquidId) ||
                    liquid.amount <= 0f || float.IsNaN(liquid.amount) || float.IsInfinity(liquid.amount))
                {
                    continue;
                }

                count++;
            }

            LiquidProfileEntry[] entries = new LiquidProfileEntry[count];
            int index = 0;
            foreach (LiquidStack liquid in container.stack)
            {
                if (liquid == null || string.IsNullOrWhiteSpace(liquid.liquidId) ||
                    liquid.amount <= 0f || float.IsNaN(liquid.amount) || float.IsInfinity(liquid.amount))
                {
                    continue;
                }

                // Liquids missing from the registry are drawn white.
                Color color = Color.white;
                if (Liquids.Registry != null && Liquids.Registry.TryGetValue(liquid.liquidId, out LiquidType liquidType) && liquidType != null)
                {
                    color = liquidType.color;
                }

                entries[index++] = new LiquidProfileEntry(liquid.liquidId, liquid.amount, color);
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
        /// Lookup order is syringe id first, then the object's own SpriteRenderer, then one in its
        /// children. "Unavailable" comes back when none has a sprite.
        /// </summary>
        internal static string GetContainerSpriteName(WaterContainerItem container, string containerLabel)
        {
            if (!container)
            {
                return "Unavailable";
            }

            if (container.TryGetComponent<Item>(out Item item) && SyringeMinigameItemIds.Contains(item.id))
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
    }

    [HarmonyPatch(typeof(Body), "CombineItems")]
    internal static class CombineLiquidContainersPatch
    {
        /// <summary>
        /// Returning true lets the original instant combine run. That happens for non-liquid pairs,
        /// pairs the body refuses to combine, a full first container, a craftingbottle first item,
        /// or the quick-transfer key held with its setting on. The setting is read only after the
        /// earlier tests pass, so its missing-setting exception can only come from there.
        /// </summary>
        [HarmonyPrefix]
        private static bool Prefix(Body __instance, Item it1, Item it2)
        {
            if (!it1 || !it2
                || !it1.TryGetComponent<WaterContainerItem>(out WaterContainerItem container1)
                || !it2.TryGetComponent<WaterContainerItem>(out WaterContainerItem container2)
                || !__instance.CanCombine(it1, it2)
                || container1.SpaceLeft <= 0f
                || it1.id == "craftingbottle"
                || (UnlockQuickLiquidTransferSetting.IsEnabled
                    && Input.GetKey(KeyBinds.GetBind("expanddesc"))))
            {
                return true;
            }

            // Without a camera the combine is swallowed, so neither instant pouring nor the
            // minigame happens.
            if (!PlayerCamera.main)
            {
                return false;
            }

            // Goes through the game method so StartLiquidTransferPatch's prefix builds the
            // minigame.
            PlayerCamera.main.StartLiquidTransfer(container1, container2);
            return false;
        }
    }

    [HarmonyPatch(typeof(PlayerCamera), "HandleWhileDragging")]
    internal static class StartLiquidDrainMinigamePatch
    {
        /// <summary>
        /// Over the drain object with a drainable container, this copies the drag visuals itself
        /// and shows its own prompt instead of the original handling. In every other case the
        /// original runs.
        /// </summary>
        [HarmonyPrefix]
        private static bool Prefix(PlayerCamera __instance, List<RaycastResult> uiCasts)
        {
            foreach (RaycastResult raycast in uiCasts)
            {
                if (raycast.gameObject != __instance.liquidDrainObject)
                {
                    continue;
                }

                // A container that cannot be drained leaves the original drain hover behaviour in
                // place.
                if (!TryGetDrainContainer(__instance, out _))
                {
                    return true;
                }

                __instance.dragImage.rectTransform.position = Input.mousePosition;
                // Eases the drag image toward unit scale. At 60 fps the factor is about 10/60 ≈
                // 0.17, so each frame closes about a sixth of the gap.
                __instance.dragImage.transform.localScale = Vector2.Lerp(
                    __instance.dragImage.transform.localScale,
                    Vector2.one,
                    Time.unscaledDeltaTime * 10f
                );
                __instance.radialText.text = Locale.GetOther(DrainReleasePrompt.LocaleKey);
                __instance.radialCircle.color = new Color(0f, 0f, 0f, 0.66f);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Drainable means all of these: the dragged item has a water container holding liquid, its
        /// block position holds no fluid, and the body's pickup check passes.
        /// </summary>
        internal static bool TryGetDrainContainer(PlayerCamera camera, out WaterContainerItem container)
        {
            container = null;
            Item dragItem = camera.dragItem;
            if (!dragItem || !dragItem.TryGetComponent(out container) || container.CurrentTotal <= 0f
                || FluidManager.main.HasLiquid(
                    WorldGeneration.world.WorldToBlockPos(dragItem.transform.position)
                ) || !camera.body.DoPickupCheck(dragItem, true))
            {
                // Reset because TryGetComponent may already have set the container before a later
                // test failed.
                container = null;
                return false;
            }

            return true;
        }
    }

    [HarmonyPatch(typeof(PlayerCamera), "HandleReleaseDragging")]
    internal static class LiquidDrainReleasePatch
    {
        [HarmonyPrefix]
        private static bool BeforeReleaseDragging(PlayerCamera __instance, List<RaycastResult> uiCasts)
        {
            foreach (RaycastResult raycast in uiCasts)
            {
                if (raycast.gameObject != __instance.liquidDrainObject ||
                    !StartLiquidDrainMinigamePatch.TryGetDrainContainer(__instance, out WaterContainerItem container))
                {
                    continue;
                }

                if (!MinigameBase.main)
                {
                    return true;
                }

                if (MinigameBase.main.currentMinigame)
                {
                    return true;
                }

                // Clears the drag state by hand because returning false skips the original release
                // code that would end the drag.
                __instance.dragImage.enabled = false;
                __instance.dragItem = null;

                // Uses the one-container constructor for draining, built from the same snapshot
                // helpers as a two-container transfer.
                MinigameBase.main.StartMinigame(
                    new LiquidTransferMinigame(
                        container,
                        StartLiquidTransferPatch.GetContainerSpriteName(container, "drain"),
                        StartLiquidTransferPatch.GetContainerCapacity(container, "drain"),
                        StartLiquidTransferPatch.GetContainerAmount(container, "drain"),
                        StartLiquidTransferPatch.GetContainerComposition(container, "drain")),
                    null);
                return false;
            }

            return true;
        }
    }

    [HarmonyPatch(typeof(PlayerCamera), "HandleInput")]
    internal static class LiquidTransferEscapePatch
    {
        [HarmonyPrefix]
        private static bool Prefix()
        {
            // Steps in only when Escape is pressed during a liquid transfer minigame. Returning
            // false skips the rest of HandleInput for that frame, so Escape does nothing else.
            if (!Input.GetKeyDown(KeyCode.Escape) || !MinigameBase.main ||
                !(MinigameBase.main.currentMinigame is LiquidTransferMinigame liquidTransfer))
            {
                return true;
            }

            try
            {
                // The commit runs before EndMinigame so the transfer's result is applied before
                // the minigame closes.
                liquidTransfer.CommitTransfer();
            }
            catch (Exception)
            {
                // Escape must still close the minigame if the completion hook is rejected.
            }

            MinigameBase.main.EndMinigame();
            return false;
        }
    }

    [HarmonyPatch(typeof(MinigameBase), "EndMinigame")]
    internal static class RestoreLiquidTransferHandPatch
    {
        /// <summary>
        /// A prefix runs before the original EndMinigame body, so currentMinigame here is the
        /// minigame being ended.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix(MinigameBase __instance)
        {
            if (__instance.currentMinigame is LiquidTransferMinigame liquidTransfer)
            {
                liquidTransfer.RestoreHand();
            }
        }
    }

    internal static class NoLiquidLossSetting
    {
        internal const string Name = "realliquidtransfer.noliquidloss";
        internal const string Label = "[Liquid] No liquid loss";
        internal const string Description =
            "Return liquid outside or removed from the minigame to the source container, then the receiver if the source is full.";

        /// <summary>
        /// Same lookup-or-throw rule as UnlockQuickLiquidTransferSetting.IsEnabled, so registration
        /// must happen first.
        /// </summary>
        internal static bool IsEnabled
        {
            get
            {
                SettingBool setting = Settings.Get<SettingBool>(Name);
                if (setting == null)
                {
                    throw new InvalidOperationException(
                        "The 'realliquidtransfer.noliquidloss' Gameplay setting was not registered.");
                }

                return setting.value;
            }
        }
    }

    [HarmonyPatch(typeof(Settings), "DefaultSettings")]
    internal static class LiquidTransferSettingsPatch
    {
        /// <summary>
        /// Both settings start off and sit under Gameplay. Each is added only if no setting by that
        /// name is present, so repeated calls make no duplicates.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(List<Setting> __result)
        {
            if (__result == null)
            {
                throw new InvalidOperationException("The game returned no default settings list.");
            }

            if (!__result.Exists(setting => setting != null &&
                setting.name == NoLiquidLossSetting.Name))
            {
                __result.Add(new SettingBool
                {
                    name = NoLiquidLossSetting.Name,
                    value = false,
                    category = Setting.SettingCategory.Gameplay
                });
            }

            if (!__result.Exists(setting => setting != null &&
                setting.name == UnlockQuickLiquidTransferSetting.Name))
            {
                __result.Add(new SettingBool
                {
                    name = UnlockQuickLiquidTransferSetting.Name,
                    value = false,
                    category = Setting.SettingCategory.Gameplay
                });
            }
        }
    }

    [HarmonyPatch(typeof(Locale), nameof(Locale.GetOther), typeof(string))]
    internal static class LiquidTransferSettingsLocalizationPatch
    {
        /// <summary>
        /// Replaces lookups that come back as one of these keys with fixed English text. The
        /// setting keys are "gameset" plus the setting name, and the descriptions add "dsc".
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(ref string __result)
        {
            if (string.Equals(__result, DrainReleasePrompt.LocaleKey, StringComparison.Ordinal))
            {
                __result = DrainReleasePrompt.Text;
                return;
            }

            if (string.Equals(__result, "gameset" + NoLiquidLossSetting.Name, StringComparison.Ordinal))
            {
                __result = NoLiquidLossSetting.Label;
                return;
            }

            if (string.Equals(__result, "gameset" + NoLiquidLossSetting.Name + "dsc", StringComparison.Ordinal))
            {
                __result = NoLiquidLossSetting.Description;
                return;
            }

            if (string.Equals(
                __result,
                "gameset" + UnlockQuickLiquidTransferSetting.Name,
                StringComparison.Ordinal))
            {
                __result = UnlockQuickLiquidTransferSetting.Label;
                return;
            }

            if (string.Equals(
                __result,
                "gameset" + UnlockQuickLiquidTransferSetting.Name + "dsc",
                StringComparison.Ordinal))
            {
                __result = UnlockQuickLiquidTransferSetting.Description;
            }
        }
    }

    internal enum ContainerMaterial
    {
        Unknown = 0,
        Plastic = 1,
        Glass = 2,
        Metal = 3,
        Cardboard = 4,
        Ceramic = 5,
        Aluminium = 6
    }

    /// <summary>
    /// The drag patch asks Locale for LocaleKey, and the localization postfix turns that key into
    /// Text.
    /// </summary>
    internal static class DrainReleasePrompt
    {
        internal const string LocaleKey = "realliquidtransfer.drainrelease";
        internal const string Text = "Release to drain";
    }

    internal enum SimulationProfileStage
    {
        Spawning = 0,
        GeometryRefreshAndIntegration = 1,
        OffscreenCleanup = 2,
        SpatialGrid = 3,
        DropCollisions = 4,
        VelocityReconstruction = 5,
        VelocityConstraints = 6,
        AssignmentChecks = 7,
        RenderScheduling = 8,
        MeshGeneration = 9,
        /// <summary>
        /// Count comes after the last stage, so its value equals the number of stages, 10.
        /// </summary>
        Count = 10
    }

    internal enum TransferCommitRoute
    {
        Local = 0,
        Host = 1,
        Client = 2,
        Unavailable = 3
    }
}
