using System;

namespace RealisticLiquidTransfer
{
    internal static class UnlockQuickLiquidTransferSetting
    {
        internal const string Name = "realliquidtransfer.unlockquickliquidtransfer";
        internal const string Label = "[Liquid] Unlock quick liquid transfer (with Shift)";
        internal const string Description = "Allow holding the expand descriptions key while combining containers to transfer liquid immediately.";

        /// <summary>
        /// Read on every access, so a changed setting applies at once. Throws if the setting was
        /// not registered.
        /// </summary>
        internal static bool IsEnabled
        {
            get
            {
                SettingBool setting = Settings.Get<SettingBool>(Name);
                if (setting == null)
                {
                    throw new InvalidOperationException(
                        "The '" + Name + "' Gameplay setting was not registered.");
                }
                return setting.value;
            }
        }
    }
}
