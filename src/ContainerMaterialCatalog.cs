/*
 * Finds a container's material from its item id. A WaterContainerItem leads to its Item component,
 * the component's id is normalized, and that key is looked up. Any missing piece along this path
 * yields ContainerMaterial.Unknown. Ids are grouped by material when the map is built once.
 */
using System;
using System.Collections.Generic;

namespace RealisticLiquidTransfer;

internal static class ContainerMaterialCatalog
{
    private static readonly Dictionary<string, ContainerMaterial> MaterialByContainerId = CreateMaterialMap();

    internal static ContainerMaterial GetMaterial(WaterContainerItem container)
    {
        // Unity's object check also treats a destroyed container as missing.
        if (!container) return ContainerMaterial.Unknown;
        // The Item component has to sit on the same GameObject as the container.
        return container.TryGetComponent<Item>(out var item)
            ? GetMaterial(item.id)
            : ContainerMaterial.Unknown;
    }

    internal static ContainerMaterial GetMaterial(string containerId)
    {
        if (string.IsNullOrWhiteSpace(containerId)) return ContainerMaterial.Unknown;
        // Normalizing the lookup means "Waterbottle" and "water_bottle" both match the
        // "WaterBottle" entry.
        return MaterialByContainerId.TryGetValue(LiquidDensityCatalog.NormalizeIdentifier(containerId), out var material)
            ? material
            : ContainerMaterial.Unknown;
    }

    private static Dictionary<string, ContainerMaterial> CreateMaterialMap()
    {
        // Add writes through the indexer, so if one normalized id appeared in two groups, the
        // group added later would win.
        var materialById = new Dictionary<string, ContainerMaterial>(StringComparer.Ordinal);
        Add(materialById, ContainerMaterial.Plastic,
            "Syringe", "Morphine", "Opium", "Heroin", "Naloxone", "Streptokinase", "Fentanyl",
            "Ceftriaxone", "Saline", "Ringersolution", "PainCream", "WoundGlue", "Painkillers",
            "Antidepressants", "Sleepingpills", "CombatPen", "BloodBag", "BloodBagHuman",
            "IVbag", "SmallIVbag", "redbloodbag",
            "Antiseptic", "SprayBottle", "WaterBottle", "ChocolateMilk", "Ketchup", "WaterJug",
            "Bleach", "Coffee", "SodaBottle", "IceTea", "LiquidPouch", "canteen",
            "Craftingbottle", "TemporaryBottle", "Funnel");
        Add(materialById, ContainerMaterial.Glass,
            "ReliefCream", "Naltrexone", "Sodiumnitroprusside", "Vasopressin", "Amiodarone",
            "Keratinbooster", "Braingrow", "Antibiotics", "Mindwipe", "Antirad",
            "Lemonade", "Alcohol");
        Add(materialById, ContainerMaterial.Metal,
            "MakeshiftLRD", "LRD", "lrdserum", "minibarrel", "LiquidCentrifuge");
        Add(materialById, ContainerMaterial.Cardboard, "Milk", "AppleJuice");
        Add(materialById, ContainerMaterial.Ceramic, "BowlOfCereal", "Soup");
        Add(materialById, ContainerMaterial.Aluminium, "EnergyDrink", "SodaCan");
        return materialById;
    }

    private static void Add(
        Dictionary<string, ContainerMaterial> materialById,
        ContainerMaterial material,
        params string[] containerIds)
    {
        foreach (var containerId in containerIds)
            materialById[LiquidDensityCatalog.NormalizeIdentifier(containerId)] = material;
    }
}
