using UnityEngine;

namespace RealisticLiquidTransfer
{
    /// <summary>
    /// Immutable record of one liquid's identifier, amount and display colour.
    /// </summary>
    internal readonly struct LiquidProfileEntry
    {
        internal LiquidProfileEntry(string liquidId, float amount, Color color)
        {
            LiquidId = liquidId;
            Amount = amount;
            Color = color;
        }

        internal string LiquidId { get; }
        internal float Amount { get; }
        internal Color Color { get; }
    }
}
