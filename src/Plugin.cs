/*
 * The plug-in the loader creates. Awake readies logging, the embedded sprites and shader bundle,
 * then applies every Harmony patch in the assembly and joins the multiplayer mod when it is
 * loaded. OnDestroy undoes the patches and releases what Awake loaded.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

namespace RealisticLiquidTransfer
{
    [BepInPlugin(Guid, "Realistic Liquid Transfer", "1.0.0")]
    public sealed class Plugin : BaseUnityPlugin
    {
        internal const string Guid = "realliquidtransfer";

        private static ManualLogSource log;
        private Harmony harmony;

        private void Awake()
        {
            log = Logger;
            DebugLog.Initialize(Logger);
            ModSprites.Load();
            LiquidShaderAssets.Load();
            harmony = new Harmony(Guid);
            harmony.PatchAll(typeof(Plugin).Assembly);
            MultiplayerTransferBridge.PatchMinigameSyncCompatibility(harmony);
            MultiplayerTransferBridge.InitializeIfAvailable();
            Logger.LogInfo("Loaded.");
        }

        private void OnDestroy()
        {
            harmony?.UnpatchAll(Guid);
            LiquidShaderAssets.Unload();
            ModSprites.Unload();
            DebugLog.Close();
        }

        internal static void ReportNetworkError(string message)
        {
            log?.LogError(message);
        }

        internal static void ReportNetworkWarning(string message)
        {
            log?.LogWarning(message);
        }
    }
}
