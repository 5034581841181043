using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using WeaponFramework;
using Xunit;

// The plug-in keeps static state, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SpawnRates.Tests
{
    /// <summary>
    /// Does the loader's and the game's part for a test, each in a config folder of its own.
    /// </summary>
    internal static class Host
    {
        internal static readonly string ConfigPath = Path.Combine("BepInEx", "config", Plugin.Guid + ".cfg");
        internal static StringWriter Log;

        /// <summary>
        /// Loads the plug-in, with the framework before it if asked, over the given config file.
        /// </summary>
        internal static Plugin Load(bool framework, string config)
        {
            string folder = Path.Combine(Path.GetTempPath(), "spawnrates-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "config"));
            Directory.SetCurrentDirectory(folder);
            if (config != null)
            {
                File.WriteAllText(ConfigPath, config);
            }

            new Harmony(Plugin.Guid).UnpatchAll(Plugin.Guid);
            Chainloader.PluginInfos.Clear();
            Engine.Components.Clear();
            WeaponSelectionHandler.GameWeapons.Clear();
            WeaponRegistry.All.Clear();
            MatchmakingHandler.IsNetworkMatch = false;
            ((IDictionary)AccessTools.Field(typeof(Plugin).Assembly.GetType("SpawnRates.FrameworkBridge"), "entries").GetValue(null)).Clear();
            AccessTools.Field(typeof(Plugin).Assembly.GetType("SpawnRates.Rates"), "s_LastOdds").SetValue(null, null);
            Log = new StringWriter();
            Console.SetOut(Log);

            if (framework)
            {
                Chainloader.LoadPlugin(typeof(FrameworkPlugin));
            }
            return (Plugin)Chainloader.LoadPlugin(typeof(Plugin));
        }

        /// <summary>
        /// Adds a weapon to the game's list, its index its place in the list.
        /// </summary>
        internal static void GameWeapon(string category, string name, int rarity, bool on)
        {
            byte index = (byte)WeaponSelectionHandler.GameWeapons.Count;
            WeaponSelectionHandler.GameWeapons.Add(new WeaponSelectionHandler.SingleWeaponUI { Category = category, WeaponName = name, Rarity = rarity, On = on, WeaponIndex = index });
        }

        /// <summary>
        /// Adds a weapon to the framework's registry.
        /// </summary>
        internal static WeaponInfo FrameworkWeapon(string id, string name, int defaultTickets, string label)
        {
            var w = new WeaponInfo { Id = id, Name = name, OriginalName = name, Category = "Guns", DefaultTickets = defaultTickets, Index = WeaponRegistry.All.Count, MenuLabel = label };
            WeaponRegistry.All.Add(w);
            return w;
        }

        /// <summary>
        /// The tickets of each game weapon in the handler's bag, in list order, such as "3,0,2".
        /// </summary>
        internal static string Tickets(WeaponSelectionHandler handler)
        {
            var bag = (List<byte>)AccessTools.Field(typeof(WeaponSelectionHandler), "m_WeaponRaritiesArray").GetValue(handler);
            var counts = new List<string>();
            foreach (WeaponSelectionHandler.SingleWeaponUI ui in WeaponSelectionHandler.GameWeapons)
            {
                counts.Add(bag.FindAll(delegate(byte b) { return b == ui.WeaponIndex; }).Count.ToString());
            }
            return string.Join(",", counts);
        }

        /// <summary>
        /// The tickets of each framework weapon in the framework's bag, in registry order.
        /// </summary>
        internal static string FrameworkTickets()
        {
            var bag = (List<WeaponInfo>)AccessTools.Field(typeof(SpawnWeights), "bag").GetValue(null);
            var counts = new List<string>();
            foreach (WeaponInfo w in WeaponRegistry.All)
            {
                counts.Add(bag.FindAll(delegate(WeaponInfo x) { return x == w; }).Count.ToString());
            }
            return string.Join(",", counts);
        }

        /// <summary>
        /// The value the config file holds at section and key, or int.MinValue where it has none.
        /// </summary>
        internal static int FileValue(string section, string key)
        {
            var file = new ConfigFile(Path.GetFullPath(ConfigPath));
            file.SaveOnConfigSet = false;
            return file.Bind(section, key, int.MinValue, null).Value;
        }

        /// <summary>
        /// Runs frames, about 60 a second, until the condition holds or the seconds are over.
        /// </summary>
        internal static bool RunFramesUntil(Func<bool> done, double seconds)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (!done() && DateTime.UtcNow < end)
            {
                Engine.RunFrame();
                Thread.Sleep(16);
            }
            return done();
        }
    }
}
