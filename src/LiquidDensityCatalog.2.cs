using System;
using System.Collections.Generic;
using System.Text;

namespace RealisticLiquidTransfer
{
    /// <summary>Mass density in g/mL.</summary>
    internal static class LiquidDensityCatalog
    {
        /// <summary>
        /// TryGetDensity reports this value for null or blank ids.
        /// </summary>
        internal const Single DefaultDensity = 1f;

        private static readonly Dictionary<String, Single> DensityByLiquidName = CreateDensityMap();

        /// <summary>
        /// Names are stored in normalized form. Two names that normalize alike make Dictionary.Add
        /// throw while the type initializes.
        /// </summary>
        private static Dictionary<String, Single> CreateDensityMap()
        {
            (String Name, Single Density)[] values =
            {
                ("Alcohol", 0.79f), ("Apple juice", 1.04f), ("Carbonated water", 1f), ("Chocolate milk", 1.05f),
                ("Clean water", 1f), ("Water", 1f), ("Coffee", 1f), ("Dirty water", 1f), ("Energy drink", 1.03f),
                ("Fat", 0.9f), ("Hot sauce", 1.05f), ("Ice cream", 0.95f), ("Iced tea", 1f), ("Ketchup", 1.15f),
                ("Lemonade", 1.04f), ("Milk", 1.03f), ("Olive oil", 0.91f), ("Oil", 0.9f), ("Orange juice", 1.05f),
                ("Powdered milk", 1f), ("Produce juice", 1.04f), ("Refined juice", 1.04f), ("Ringer's solution", 1.01f),
                ("Saline", 1.01f), ("Soap", 1.03f), ("Soda", 1.04f), ("Soup", 1.02f), ("Sports drink", 1.03f),
                ("Tree sap", 1.05f), ("Urine", 1f), ("Yogurt", 1.04f), ("Alien blood", 1.1f), ("Bio-chem fluid", 1.02f),
                ("Blood", 1.06f), ("Groundwater", 1f), ("Lumalgae", 1.02f), ("Mold", 1.1f), ("Red blood", 1.06f),
                ("Red sludge", 1.2f), ("Radwater", 1f), ("Amiodarone", 1f), ("Anti-rad", 1f), ("Antibiotics", 1f),
                ("Antidepressants", 1f), ("Antiseptic", 1f), ("Antiserum", 1.03f), ("Antivenom", 1.03f),
                ("Ceftriaxone", 1f), ("Epinephrine", 1f), ("Heroin", 1f), ("Keratin-booster", 1.02f),
                ("L.R.D. Serum", 1.03f), ("Local anesthetic", 1f), ("Morphine", 1f), ("Naloxone", 1f),
                ("Naltrexone", 1f), ("Opium", 1.05f), ("Oxyline", 1f), ("Painkillers", 1f), ("Procoagulant", 1.03f),
                ("Relief cream", 0.95f), ("Sodium nitroprusside", 1f), ("Streptokinase", 1f), ("Vasopressin", 1f),
                ("Wound glue", 1.1f), ("Braingrow", 1.2f), ("Cereal mix", 1.1f), ("Chloroform", 1.49f), ("Fentanyl", 1f),
                ("Hard stimulant", 1f), ("Medical-grade stimulant", 1f), ("Mercury", 13.55f), ("Mindwipe", 1.5f),
                ("Off-brand stimulant", 1f), ("Sleeping pills", 1f), ("Bleach", 1.08f)
            };

            Dictionary<String, Single> map = new Dictionary<String, Single>(values.Length, StringComparer.Ordinal);
            foreach ((String name, Single density) in values)
            {
                map.Add(NormalizeIdentifier(name), density);
            }

            return map;
        }

        internal static Boolean TryGetDensity(String liquidId, out Single density)
        {
            density = DefaultDensity;
            // Lookups normalize the id the same way as the keys, so "Clean water", "clean_water"
            // and "LiquidCleanWater" all hit the same entry.
            return !String.IsNullOrWhiteSpace(liquidId) &&
                DensityByLiquidName.TryGetValue(NormalizeIdentifier(liquidId), out density);
        }

        internal static Boolean MatchesIdentifier(String liquidId, String requestedName)
        {
            if (String.IsNullOrWhiteSpace(liquidId) || String.IsNullOrWhiteSpace(requestedName))
            {
                return false;
            }

            String actual = NormalizeIdentifier(liquidId);
            String requested = NormalizeIdentifier(requestedName);
            // Plain "water" and "cleanwater" count as the same liquid in either direction. Every
            // other name must match exactly after normalizing.
            return String.Equals(actual, requested, StringComparison.Ordinal) ||
                (actual == "water" && requested == "cleanwater") ||
                (actual == "cleanwater" && requested == "water");
        }

        /// <summary>
        /// value must not be null. Only letters and digits are kept, lowercased, so "L.R.D. Serum"
        /// becomes "lrdserum".
        /// </summary>
        internal static String NormalizeIdentifier(String value)
        {
            StringBuilder builder = new StringBuilder(value.Length);
            foreach (Char character in value)
            {
                if (Char.IsLetterOrDigit(character))
                {
                    builder.Append(Char.ToLowerInvariant(character));
                }
            }

            String normalized = builder.ToString();
            // A leading "liquid" is dropped only when something follows it: "LiquidMilk" gives
            // "milk", but "Liquid" stays "liquid".
            return normalized.Length > 6 && normalized.StartsWith("liquid", StringComparison.Ordinal)
                ? normalized.Substring(6)
                : normalized;
        }
    }
}
