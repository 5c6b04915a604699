/*
 * Maps a normalized liquid identifier to a transparency percentage and turns that percentage into
 * an alpha value. Keys and lookups both go through LiquidDensityCatalog.NormalizeIdentifier, so
 * both catalogs agree on which spellings match.
 */
using System;
using System.Collections.Generic;

namespace RealisticLiquidTransfer;

internal static class LiquidTransparencyCatalog
{
    private static readonly Dictionary<string, int> TransparencyPercentByLiquidId = CreateTransparencyPercentMap();

    internal static bool TryGetAlpha(string liquidId, out float alpha)
    {
        // Unknown or blank ids return false with alpha left fully opaque.
        alpha = 1f;
        if (string.IsNullOrWhiteSpace(liquidId) ||
            !TransparencyPercentByLiquidId.TryGetValue(LiquidDensityCatalog.NormalizeIdentifier(liquidId), out var percent))
            return false;
        // Each percentage point removes 0.008 alpha, so 0 gives 1, 65 gives 0.48, and 100 gives
        // 0.2; the liquid never becomes fully invisible.
        alpha = 1f - percent * 0.008f;
        return true;
    }

    private static Dictionary<string, int> CreateTransparencyPercentMap()
    {
        var entries = new[]
        {
            ("water", 100), ("carbonatedwater", 95), ("lrdserum", 35), ("morphine", 90),
            ("biochem", 15), ("opium", 5), ("painkillers", 90), ("heroin", 40),
            ("naloxone", 95), ("naltrexone", 95), ("ceftriaxone", 90), ("fentanyl", 90),
            ("ketchup", 0), ("milk", 5), ("chloroform", 100), ("highgradestimulant", 95),
            ("midgradestimulant", 40), ("lowgradestimulant", 90), ("applejuice", 65), ("orangejuice", 15),
            ("lemonade", 80), ("urine", 85), ("icetea", 75), ("soup", 10),
            ("chocolatemilk", 5), ("cereal", 0), ("energydrink", 75), ("sportsdrink", 80),
            ("oliveoil", 90), ("hotsauce", 15), ("icecream", 0), ("yogurt", 5),
            ("mold", 0), ("powderedmilk", 0), ("radwater", 65), ("mercury", 0),
            ("soda", 85), ("alcohol", 100), ("bleach", 95), ("reliefcream", 0),
            ("localanesthetic", 95), ("woundglue", 20), ("braingrow", 0), ("mindwipe", 0),
            ("antidepressants", 90), ("antibiotics", 90), ("antivenom", 65), ("antiserum", 65),
            ("keratinbooster", 25), ("antirad", 30), ("sleepingpills", 90), ("procoagulant", 15),
            ("epinephrine", 95), ("oxyline", 95), ("sodiumnitroprusside", 90), ("vasopressin", 95),
            ("amiodarone", 95), ("streptokinase", 95), ("saline", 100), ("ringersolution", 100),
            ("blood", 5), ("redblood", 5), ("alienblood", 0), ("disinfectant", 90),
            ("groundwater", 65), ("lumalgae", 10), ("redsludge", 0), ("oil", 90),
            ("sap", 35), ("dirtywater", 10), ("fat", 10), ("soap", 65),
            ("producejuice", 30), ("refinedjuice", 75)
        };
        // Add throws on a duplicate normalized key, so each entry has to normalize to a different
        // string.
        var map = new Dictionary<string, int>(entries.Length, StringComparer.Ordinal);
        foreach (var entry in entries)
            map.Add(LiquidDensityCatalog.NormalizeIdentifier(entry.Item1), entry.Item2);
        return map;
    }
}
