namespace RealisticLiquidTransfer
{
    internal static class SimulationProfiler
    {
        /// <summary>
        /// Always returns 0; End and Report do nothing.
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
}
