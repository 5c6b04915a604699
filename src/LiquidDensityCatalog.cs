/*
 * Stores a density for each liquid, keyed by a normalized identifier. Normalization keeps only
 * letters and digits, lowercases them and strips a leading "liquid", so "Clean water",
 * "CleanWater" and "LiquidClean_Water" all reach the key "cleanwater". The map is built once from
 * display names through that same normalization. MatchesIdentifier compares two identifiers the
 * same way and treats water and clean water as equal. The transparency and container catalogs
 * reuse NormalizeIdentifier for their keys.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace RealisticLiquidTransfer;

internal static class LiquidDensityCatalog
{
    internal const float DefaultDensity = 1f;

    private static readonly Dictionary<string, float> DensityByLiquidName = CreateDensityMap();

    internal static bool TryGetDensity(string liquidId, out float density)
    {
        // Only the blank-id path returns with DefaultDensity; on an unknown non-blank id
        // TryGetValue writes 0, so callers must rely on the return value to detect a miss.
        density = DefaultDensity;
        if (string.IsNullOrWhiteSpace(liquidId))
            return false;
        return DensityByLiquidName.TryGetValue(NormalizeIdentifier(liquidId), out density);
    }

    internal static bool MatchesIdentifier(string liquidId, string requestedName)
    {
        if (string.IsNullOrWhiteSpace(liquidId) || string.IsNullOrWhiteSpace(requestedName))
            return false;
        var actual = NormalizeIdentifier(liquidId);
        var requested = NormalizeIdentifier(requestedName);
        // Ordinal comparison is enough because both sides are already lowercase letters and
        // digits; the water/cleanwater pair is listed in both directions so it matches either way
        // round.
        return string.Equals(actual, requested, StringComparison.Ordinal)
            || actual == "water" && requested == "cleanwater"
            || actual == "cleanwater" && requested == "water";
    }

    private static Dictionary<string, float> CreateDensityMap()
    {
        // Names go through NormalizeIdentifier when added, so "Ringer's solution" is stored as
        // "ringerssolution" and "L.R.D. Serum" as "lrdserum".
        var entries = new[]
        {
            ("Alcohol", 0.79f),
            ("Apple juice", 1.04f),
            ("Carbonated water", 1f),
            ("Chocolate milk", 1.05f),
            ("Clean water", 1f),
            ("Water", 1f),
            ("Coffee", 1f),
            ("Dirty water", 1f),
            ("Energy drink", 1.03f),
            ("Fat", 0.9f),
            ("Hot sauce", 1.05f),
            ("Ice cream", 0.95f),
            ("Iced tea", 1f),
            ("Ketchup", 1.15f),
            ("Lemonade", 1.04f),
            ("Milk", 1.03f),
            ("Olive oil", 0.91f),
            ("Oil", 0.9f),
            ("Orange juice", 1.05f),
            ("Powdered milk", 1f),
            ("Produce juice", 1.04f),
            ("Refined juice", 1.04f),
            ("Ringer's solution", 1.01f),
            ("Saline", 1.01f),
            ("Soap", 1.03f),
            ("Soda", 1.04f),
            ("Soup", 1.02f),
            ("Sports drink", 1.03f),
            ("Tree sap", 1.05f),
            ("Urine", 1f),
            ("Yogurt", 1.04f),
            ("Alien blood", 1.10f),
            ("Bio-chem fluid", 1.02f),
            ("Blood", 1.06f),
            ("Groundwater", 1f),
            ("Lumalgae", 1.02f),
            ("Mold", 1.10f),
            ("Red blood", 1.06f),
            ("Red sludge", 1.20f),
            ("Radwater", 1f),
            ("Amiodarone", 1f),
            ("Anti-rad", 1f),
            ("Antibiotics", 1f),
            ("Antidepressants", 1f),
            ("Antiseptic", 1f),
            ("Antiserum", 1.03f),
            ("Antivenom", 1.03f),
            ("Ceftriaxone", 1f),
            ("Epinephrine", 1f),
            ("Heroin", 1f),
            ("Keratin-booster", 1.02f),
            ("L.R.D. Serum", 1.03f),
            ("Local anesthetic", 1f),
            ("Morphine", 1f),
            ("Naloxone", 1f),
            ("Naltrexone", 1f),
            ("Opium", 1.05f),
            ("Oxyline", 1f),
            ("Painkillers", 1f),
            ("Procoagulant", 1.03f),
            ("Relief cream", 0.95f),
            ("Sodium nitroprusside", 1f),
            ("Streptokinase", 1f),
            ("Vasopressin", 1f),
            ("Wound glue", 1.10f),
            ("Braingrow", 1.20f),
            ("Cereal mix", 1.10f),
            ("Chloroform", 1.49f),
            ("Fentanyl", 1f),
            ("Hard stimulant", 1f),
            ("Medical-grade stimulant", 1f),
            ("Mercury", 13.55f),
            ("Mindwipe", 1.50f),
            ("Off-brand stimulant", 1f),
            ("Sleeping pills", 1f),
            ("Bleach", 1.08f)
        };

        // Dictionary.Add throws on a duplicate key, so two entries that normalize to the same
        // string would make the static initializer fail.
        var result = new Dictionary<string, float>(entries.Length, StringComparer.Ordinal);
        foreach (var entry in entries)
            result.Add(NormalizeIdentifier(entry.Item1), entry.Item2);
        return result;
    }

    internal static string NormalizeIdentifier(string value)
    {
        // The value must be non-null; the public callers reject blank input before calling this.
        var builder = new StringBuilder(value.Length);
        foreach (var character in value)
            if (char.IsLetterOrDigit(character)) builder.Append(char.ToLowerInvariant(character));
        var normalized = builder.ToString();
        // The length test keeps a bare "liquid" unchanged, while "LiquidMilk" becomes "liquidmilk"
        // and then "milk".
        return normalized.Length > 6 && normalized.StartsWith("liquid", StringComparison.Ordinal)
            ? normalized.Substring(6)
            : normalized;
    }
}
