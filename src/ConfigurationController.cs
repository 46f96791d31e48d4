/*
 * Binds the plugin's settings to a BepInEx config file and exposes them as static properties, each
 * falling back to its bound default while Initialize has not run. Gameplay settings prefer the
 * values HostSettings holds for the host and fall back to the local entries. Display and debug
 * settings stay local. Initialize must run before any entry exists, and switching Enabled off at
 * runtime releases the local pockets through the SettingChanged handler.
 */
using Pockets.Api;
using Pockets.Domain;
using Pockets.Net;
using Pockets.Ui;
using BepInEx.Configuration;

namespace Pockets
{
    internal class ConfigurationController
    {
        /// <summary>
        /// Assigned only by Initialize. Until then it is null, which turns Reload into a no-op.
        /// </summary>
        private static ConfigFile ConfigFile { get; set; }

        private static ConfigEntry<bool> Enabled { get; set; }
        private static ConfigEntry<PocketSize> MaxValuableSizeEntry { get; set; }
        private static ConfigEntry<bool> DropOnDeathEntry { get; set; }
        private static ConfigEntry<bool> ShowSlotValueEntry { get; set; }
        private static ConfigEntry<bool> EnableIconBake { get; set; }

        /// <summary>
        /// Reads true before Initialize, matching the default bound below, so nothing treats the
        /// mod as off during startup.
        /// </summary>
        internal static bool IsEnabled => Enabled?.Value ?? true;

        // This client's own choices, used whenever the host has not sent its values.
        internal static PocketSize LocalMaxValuableSize => MaxValuableSizeEntry?.Value ?? PocketSize.Tiny;
        internal static bool LocalDropOnDeath => DropOnDeathEntry?.Value ?? true;

        // What this client actually acts on: the host's values when known, the local
        // config otherwise.
        internal static PocketSize MaxValuableSize => HostSettings.TryGetMaxSize(out PocketSize hostSize) ? hostSize : LocalMaxValuableSize;
        internal static bool DropOnDeath => HostSettings.TryGetDropOnDeath(out bool hostDropOnDeath) ? hostDropOnDeath : LocalDropOnDeath;

        // Display and diagnostics stay local. The value label is also forced on while
        // another mod requires it.
        internal static bool ShowSlotValue => (ShowSlotValueEntry?.Value ?? true) || PocketsApi.SlotValueRequired;
        /// <summary>
        /// Reads false before Initialize, the same as the bound default, so the debug tool stays
        /// off unless the file enables it.
        /// </summary>
        internal static bool IconBakeEnabled => EnableIconBake?.Value ?? false;

        internal static void Initialize(ConfigFile config)
        {
            ConfigFile = config;

            Enabled = ConfigFile.Bind(
                "General",
                "Enabled",
                true,
                "Enable or disable this mod. Turning it off drops whatever is in your pockets.");

            // The handler fires on any change to Enabled, so OnEnabledChanged checks the new value
            // and acts only when it has become false.
            Enabled.SettingChanged += (_, _) => OnEnabledChanged();

            MaxValuableSizeEntry = ConfigFile.Bind(
                "General",
                "MaxValuableSize",
                PocketSize.Tiny,
                "Largest valuable that can be stored in a pocket. Every size up to this one is accepted " +
                "(Tiny, Small, Medium, Big, Wide, Tall, VeryTall). The host's value is used.");

            DropOnDeathEntry = ConfigFile.Bind(
                "General",
                "DropOnDeath",
                true,
                "Drop the valuables stored in your pockets where you die. The host's value is used.");

            ShowSlotValueEntry = ConfigFile.Bind(
                "Display",
                "ShowSlotValue",
                true,
                "Show the stored valuable's current value on its inventory slot. " +
                "Other mods that depend on the value turn it on regardless of this setting.");

            EnableIconBake = ConfigFile.Bind(
                "Debug",
                "EnableIconBake",
                false,
                "Developer only. Press F10 inside a level to render a picture of every valuable to BepInEx/PocketIcons.");

            // Writes every bound entry to disk, so a fresh or partial file gains the missing keys
            // with their defaults.
            ConfigFile.Save();
        }

        // Turning the mod off releases whatever the local pockets hold.
        private static void OnEnabledChanged()
        {
            if (!IsEnabled)
            {
                PocketReleaser.ReleaseLocalPockets();
            }
        }

        internal static void Reload()
        {
            // Re-reads values from disk and then saves, which writes back any keys that were
            // missing from the file.
            ConfigFile?.Reload();
            ConfigFile?.Save();
        }
    }
}
