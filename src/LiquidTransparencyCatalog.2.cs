using System;
using System.Collections.Generic;

namespace RealisticLiquidTransfer
{
    /// <summary>
    /// Liquid visual transparency by type in percent: higher transparency gives a lower alpha, 0 % = opaque = alpha 1.
    /// </summary>
    internal static class LiquidTransparencyCatalog
    {
        // Transparency -> alpha: 100 % transparent = alpha 0.2 ... 0 % = alpha 1 (alpha = 1 - transparency * 0.008).
        private const Single TransparencyToAlpha = 0.008f;

        /// <summary>
        /// Keys go through LiquidDensityCatalog.NormalizeIdentifier, so ids follow the same
        /// spelling rules as density lookups. A duplicate after normalizing throws while the type
        /// initializes.
        /// </summary>
        private static Dictionary<String, Int32> CreateTransparencyPercentMap()
        {
        (String Name, Int32 Percent)[] values = new (String Name, Int32 Percent)[]
        {
            ("Water", 100), ("CarbonatedWater", 95), ("LRDSerum", 35), ("Morphine", 90),
            ("BioChem", 15), ("Opium", 5), ("Painkillers", 90), ("Heroin", 40), ("Naloxone", 95),
            ("Naltrexone", 95), ("Ceftriaxone", 90), ("Fentanyl", 90), ("Ketchup", 0), ("Milk", 5),
            ("Chloroform", 100), ("HighGradeStimulant", 95), ("MidGradeStimulant", 40),
            ("LowGradeStimulant", 90), ("AppleJuice", 65), ("OrangeJuice", 15), ("Lemonade", 80),
            ("Urine", 85), ("IceTea", 75), ("Soup", 10), ("ChocolateMilk", 5), ("Cereal", 0),
            ("EnergyDrink", 75), ("SportsDrink", 80), ("OliveOil", 90), ("HotSauce", 15),
            ("IceCream", 0), ("Yogurt", 5), ("Mold", 0), ("PowderedMilk", 0), ("RadWater", 65),
            ("Mercury", 0), ("Soda", 85), ("Alcohol", 100), ("Bleach", 95), ("ReliefCream", 0),
            ("LocalAnesthetic", 95), ("WoundGlue", 20), ("Braingrow", 0), ("Mindwipe", 0),
            ("Antidepressants", 90), ("Antibiotics", 90), ("Antivenom", 65), ("Antiserum", 65),
            ("KeratinBooster", 25), ("Antirad", 30), ("SleepingPills", 90), ("Procoagulant", 15),
            ("Epinephrine", 95), ("Oxyline", 95), ("SodiumNitroprusside", 90), ("Vasopressin", 95),
            ("Amiodarone", 95), ("Streptokinase", 95), ("Saline", 100), ("RingerSolution", 100),
            ("Blood", 5), ("RedBlood", 5), ("AlienBlood", 0), ("Disinfectant", 90),
            ("Groundwater", 65), ("Lumalgae", 10), ("RedSludge", 0), ("Oil", 90), ("Sap", 35),
            ("DirtyWater", 10), ("Fat", 10), ("Soap", 65), ("ProduceJuice", 30), ("RefinedJuice", 75),
        };

            Dictionary<String, Int32> map = new Dictionary<String, Int32>(values.Length, StringComparer.Ordinal);
            foreach ((String name, Int32 percent) in values)
            {
                map.Add(LiquidDensityCatalog.NormalizeIdentifier(name), percent);
            }

            return map;
        }

        private static readonly Dictionary<String, Int32> TransparencyPercentByLiquidId = CreateTransparencyPercentMap();

        internal static Boolean TryGetAlpha(String liquidId, out Single alpha)
        {
            // Unknown or blank ids report false and leave alpha at 1, which is fully opaque.
            alpha = 1f;
            if (String.IsNullOrWhiteSpace(liquidId) || !TransparencyPercentByLiquidId.TryGetValue(LiquidDensityCatalog.NormalizeIdentifier(liquidId), out Int32 transparencyPercent))
            {
                return false;
            }

            // Percent 65 gives 1 - 0.52 = 0.48. Percents outside 0 to 100 are not clamped.
            alpha = 1f - transparencyPercent * TransparencyToAlpha;
            return true;
        }
    }
}
