/*
 * Keeps logging and profiling entry points that do nothing, and defines two immutable data
 * records. IsFileEnabled always reports false. SimulationProfiler keeps a Begin/End/Report call
 * pattern but records nothing.
 */
using System.Diagnostics;
using BepInEx.Logging;
using UnityEngine;

namespace RealisticLiquidTransfer
{
    internal static class DebugLog
    {
        /// <summary>
        /// File logging is disabled in this build; the logging calls are
        /// kept only when LIQUID_TRANSFER_DEBUG_LOGGING is defined.
        /// </summary>
        internal static bool IsFileEnabled
        {
            get
            {
                return false;
            }
        }

        [Conditional("LIQUID_TRANSFER_DEBUG_LOGGING")]
        internal static void Initialize(ManualLogSource logger)
        {
        }

        [Conditional("LIQUID_TRANSFER_DEBUG_LOGGING")]
        internal static void Write(string message)
        {
        }

        [Conditional("LIQUID_TRANSFER_DEBUG_LOGGING")]
        internal static void Close()
        {
        }
    }

    internal static class SimulationProfiler
    {
        /// <summary>
        /// Returns 0 as the start token, which End accepts and ignores.
        /// </summary>
        internal static long Begin()
        {
            return 0L;
        }

        internal static void End(SimulationProfileStage stage, long start)
        {
        }

        internal static void Report(int dropCount)
        {
        }
    }

    /// <summary>
    /// Immutable liquid entry: id, amount and colour are set only in the constructor.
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

    /// <summary>
    /// Read-only per-drop record whose get-only properties are fixed at construction. The container
    /// assignment is stored as a byte, the volume as an int and the composition as a string.
    /// </summary>
    internal readonly struct LiquidDropSnapshot
    {
        internal LiquidDropSnapshot(
            int id,
            Vector2 position,
            Vector2 velocity,
            byte containerAssignment,
            int volume,
            string composition)
        {
            Id = id;
            Position = position;
            Velocity = velocity;
            ContainerAssignment = containerAssignment;
            Volume = volume;
            Composition = composition;
        }

        internal int Id { get; }
        internal Vector2 Position { get; }
        internal Vector2 Velocity { get; }
        internal byte ContainerAssignment { get; }
        internal int Volume { get; }
        internal string Composition { get; }
    }
}
