using UnityEngine;

namespace RealisticLiquidTransfer
{
    /// <summary>
    /// Optional diagnostics, compiled out unless LIQUID_TRANSFER_DEBUG_LOGGING is defined.
    /// Disabled by default so enabling the mod does not write a log file.
    /// </summary>
    internal static class DebugLog
    {
        /// <summary>
        /// Always false, so file logging never runs.
        /// </summary>
        internal static bool IsFileEnabled
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Calls are removed at compile time unless the symbol is defined, so their arguments are
        /// not evaluated.
        /// </summary>
        [System.Diagnostics.Conditional("LIQUID_TRANSFER_DEBUG_LOGGING")]
        internal static void Initialize(BepInEx.Logging.ManualLogSource logger)
        {
        }

        [System.Diagnostics.Conditional("LIQUID_TRANSFER_DEBUG_LOGGING")]
        internal static void Write(string message)
        {
        }

        [System.Diagnostics.Conditional("LIQUID_TRANSFER_DEBUG_LOGGING")]
        internal static void Close()
        {
        }
    }
}
