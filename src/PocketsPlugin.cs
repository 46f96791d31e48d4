/*
 * Acts as the BepInEx entry point: Awake keeps the logger for static use, detaches and hides its
 * own GameObject, and binds the configuration. It then adds the room-event and optional
 * icon-baking components and applies every Harmony patch in the assembly. Configuration comes
 * first because the icon-bake check and the patches read its values.
 */
using Pockets.Api;
using Pockets.Net;
using Pockets.Patches;
using Pockets.Ui;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Pockets
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class PocketsPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.miderix.Pockets";
        public const string PluginName = "Pockets";
        public const string PluginVersion = "1.0.1";

        internal Harmony Harmony { get; set; }

        internal static ManualLogSource Logger { get; private set; }

        private void Awake()
        {
            // A static copy lets static classes log through PocketsPlugin.Logger.
            Logger = base.Logger;

            // Detach the plugin's object to the scene root and hide it from the
            // hierarchy and Inspector.
            gameObject.transform.parent = null;
            gameObject.hideFlags = HideFlags.HideAndDontSave;

            // Must run before the IconBakeEnabled check below, which would otherwise read its
            // built-in false.
            ConfigurationController.Initialize(Config);
            gameObject.AddComponent<PocketsRoomEvents>();

            if (ConfigurationController.IconBakeEnabled)
            {
                // Developer tool, kept on this plugin's own object.
                gameObject.AddComponent<IconBaker>();
                Logger.LogWarning("Icon baking is enabled (Debug.EnableIconBake): press F10 inside a level. Developer use only.");
            }

            // Keyed by the plugin GUID, so UnpatchSelf in Unpatch removes only patches made under
            // this ID.
            Harmony = new Harmony(Info.Metadata.GUID);
            Harmony.PatchAll();

            Logger.LogInfo($"{PluginName} {PluginVersion} loaded!");
        }

        internal void Unpatch()
        {
            // Null-conditional, so calling Unpatch before Awake created the instance does nothing.
            Harmony?.UnpatchSelf();
        }
    }
}
