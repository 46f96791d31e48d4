/*
 * Provides the harness shared by all tests. It points BepInEx at a new temporary root, seeds the
 * config with the icon bake on, sends console output to Log, and loads the plug-in once. Helpers
 * then build levels with chosen settings, find objects and their pocket parts, press inventory
 * keys after the request cooldown, and compare positions. Test parallelization is disabled because
 * every test uses this one static world.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Photon.Pun;
using Pockets;
using Pockets.Api;
using Pockets.Net;
using TMPro;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Pockets.Tests
{
    // The plug-in started once through the chainloader, as the host starts it, with the icon bake
    // on; each test then builds a fresh level.
    internal static class World
    {
        /// <summary>
        /// Collects all console output. Level clears it, so each test reads only its own lines.
        /// </summary>
        internal static readonly StringWriter Log = new StringWriter();
        internal static readonly ConfigFile Config;

        static World()
        {
            // A GUID-named root keeps config files and baked PNGs from other runs out of this one.
            Paths.SetRootPath(Path.Combine(Path.GetTempPath(), "pockets-tests-" + Guid.NewGuid().ToString("N")));
            Directory.CreateDirectory(Paths.ConfigPath);
            File.WriteAllText(ConfigPath, "[Debug]\nEnableIconBake = true\n");
            // Output is redirected before Load so that the plug-in's start-up lines are captured
            // too.
            Console.SetOut(Log);
            Config = Chainloader.Load(typeof(PocketsPlugin).Assembly).Single().Config;
        }

        internal static string ConfigPath => Path.Combine(Paths.ConfigPath, PocketsPlugin.PluginGuid + ".cfg");

        // A single-player level with the default settings and the given ones, started.
        internal static void Level(params string[] settings)
        {
            // Disconnecting first makes every level single player, and tests that need a room join
            // one afterwards.
            PhotonNetwork.Disconnect();
            PocketsApi.SlotValueRequired = false;
            // Defaults come first, so a given setting such as MaxValuableSize=Medium overrides
            // Tiny. Each setting must hold exactly one '='.
            string[] all = new[] { "Enabled=true", "MaxValuableSize=Tiny", "DropOnDeath=true", "ShowSlotValue=true" }.Concat(settings).ToArray();
            foreach (string[] pair in all.Select(setting => setting.Split('=')))
            {
                Set(pair[0], pair[1]);
            }

            // Saving before Build lets the level start read these values from the file. One frame
            // lets the level start.
            Config.Save();
            GameLevel.Build();
            UnityEngine.Time.Step();
            Log.GetStringBuilder().Clear();
        }

        internal static void Set(string key, string value) => Config.Find(key).SetSerializedValue(value);

        internal static GameObject Obj(string name) => GameLevel.Find(name);

        internal static PocketedValuable Pocketed(string name) => Obj(name).GetComponent<PocketedValuable>();

        /// <summary>
        /// Slot numbers are 1-based and spot indexes 0-based.
        /// </summary>
        internal static InventorySpot Spot(int slot) => Inventory.instance.GetSpotByIndex(slot - 1);

        /// <summary>
        /// The value label is the one TextMeshProUGUI under the spot other than noItem.
        /// SingleOrDefault returns null if there is none and throws if there are two.
        /// </summary>
        internal static TextMeshProUGUI Label(int slot) => Spot(slot).GetComponentsInChildren<TextMeshProUGUI>().SingleOrDefault(t => t != Spot(slot).noItem);

        // Presses an inventory key once the request cooldown has passed.
        internal static void Press(int slot, bool waitCooldown = true)
        {
            if (waitCooldown)
            {
                UnityEngine.Time.Run(0.25f);
            }

            // InputKey.Inventory1 + slot - 1 picks the slot's key, and one frame lets the press be
            // handled.
            SemiFunc.Press(InputKey.Inventory1 + slot - 1);
            UnityEngine.Time.Step();
        }

        internal static void Store(string name, int slot)
        {
            PhysGrabber.instance.Grab(Obj(name).GetComponent<PhysGrabObject>());
            Press(slot);
        }

        internal static void AssertNear(Vector3 expected, Vector3 actual)
        {
            // Positions count as equal within 0.01 units.
            Assert.True(Vector3.Distance(expected, actual) < 0.01f, $"expected {expected}, got {actual}");
        }
    }
}
