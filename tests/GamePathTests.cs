/*
 * Tests the plug-in without the framework. It patches three WeaponSelectionHandler methods and
 * gives each game weapon an entry under its category, with cleaned names. The offline bag uses
 * these weights, while online draws use the game's tickets. File edits reach the bag while frames
 * run, and a locked file is retried.
 */
using System.IO;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace SpawnRates.Tests
{
    public class GamePathTests
    {
        /// <summary>
        /// Bow is off, so its 7 is unused. Sword has no line, so it gets -1.
        /// </summary>
        private const string Weights = "[Guns]\nPistol = 3\nRifle = 0\nBow = 7\n";

        /// <summary>
        /// Pistol 10, Rifle 5, Bow 4 but off, Sword 2, in that order; then the handler starts.
        /// </summary>
        private static WeaponSelectionHandler StartGame()
        {
            Host.GameWeapon("Guns", "Pistol", 10, true);
            Host.GameWeapon("Guns", "Rifle", 5, true);
            Host.GameWeapon("Guns", "Bow", 4, false);
            Host.GameWeapon("Melee", "Sword", 2, true);
            // Awake copies the list and builds the bag here, so the weapons must be added first.
            // Their order sets WeaponIndex and the order in the tickets text.
            return new GameObject("WeaponSelection").AddComponent<WeaponSelectionHandler>();
        }

        [Fact]
        public void LoadsWithoutTheFrameworkAndPatchesTheGame()
        {
            Host.Load(false, null);

            Assert.True(Chainloader.PluginInfos.ContainsKey(Plugin.Guid));
            Assert.Contains("Spawn Rate Changer 1.1.1 loaded.", Host.Log.ToString());
            foreach (string method in new[] { "InitWeaponList", "GenerateWeaponRarityArray", "GetRandomWeaponIndex" })
            {
                Assert.Contains(Plugin.Guid, Harmony.GetPatchInfo(AccessTools.Method(typeof(WeaponSelectionHandler), method)).Owners);
            }
        }

        [Fact]
        public void MakesAnEntryForEachWeaponWithCleanedNames()
        {
            Host.Load(false, null);
            Host.GameWeapon("Guns", "Pistol", 10, true);
            // Trimmed and stripped of '=', this becomes "Pistol", which is taken, so it gets
            // "Pistol 1".
            Host.GameWeapon("Guns", " Pi=stol\t", 5, true);
            // An empty category becomes "Other", and brackets and quotes are removed.
            Host.GameWeapon("", "[Big] \"Gun\"", 3, true);
            // Nothing remains after cleaning, so the entry is named by its index, "Weapon 3".
            Host.GameWeapon("Melee", "='\\", 2, true);
            new GameObject("WeaponSelection").AddComponent<WeaponSelectionHandler>();

            Assert.Equal(-1, Host.FileValue("Guns", "Pistol"));
            Assert.Equal(-1, Host.FileValue("Guns", "Pistol 1"));
            Assert.Equal(-1, Host.FileValue("Other", "Big Gun"));
            Assert.Equal(-1, Host.FileValue("Melee", "Weapon 3"));
            Assert.Contains("(game: 10,", File.ReadAllText(Host.ConfigPath));
        }

        [Fact]
        public void WeightsReplaceTheGameTicketsOffline()
        {
            Plugin plugin = Host.Load(false, Weights);
            WeaponSelectionHandler handler = StartGame();

            // Pistol 3, Rifle 0 = never, Bow off whatever its weight, Sword -1 = the game's 2.
            Assert.Equal("3,0,0,2", Host.Tickets(handler));
            // Only Pistol 3 and Sword 2 can spawn, out of 5 tickets: 60% and 40%.
            Assert.Contains("Spawn odds: Pistol 60%, Sword 40%\n", Host.Log.ToString());

            // Bind returns the entry already bound at that section and key, so setting Value here
            // changes the plug-in's own weight.
            plugin.Config.Bind("Guns", "Pistol", 0, null).Value = 0;
            plugin.Config.Bind("Melee", "Sword", 0, null).Value = 0;
            // The weights are read when the bag is rebuilt, so it is rebuilt by hand here.
            AccessTools.Method(typeof(WeaponSelectionHandler), "GenerateWeaponRarityArray").Invoke(handler, null);
            Assert.Equal("0,0,0,0", Host.Tickets(handler));
            Assert.Contains("Spawn odds: nothing can spawn\n", Host.Log.ToString());
        }

        [Fact]
        public void OnlineDrawsUseTheGameBag()
        {
            Host.Load(false, Weights);
            WeaponSelectionHandler handler = StartGame();

            MatchmakingHandler.IsNetworkMatch = true;
            // The bag follows the match mode at the draw, so it is checked only after one draw in
            // each mode.
            handler.GetRandomWeaponIndex();
            Assert.Equal("10,5,0,2", Host.Tickets(handler));

            MatchmakingHandler.IsNetworkMatch = false;
            handler.GetRandomWeaponIndex();
            Assert.Equal("3,0,0,2", Host.Tickets(handler));
        }

        [Fact]
        public void EditsToTheFileReachTheBagAndUnreadableMomentsAreRetried()
        {
            Host.Load(false, null);
            WeaponSelectionHandler handler = StartGame();
            Assert.Equal("10,5,0,2", Host.Tickets(handler));

            File.WriteAllText(Host.ConfigPath, Weights);
            // The edit is not seen within 0.3 s of frames, only later.
            Assert.False(Host.RunFramesUntil(delegate { return Host.Tickets(handler) != "10,5,0,2"; }, 0.3));
            Assert.True(Host.RunFramesUntil(delegate { return Host.Tickets(handler) == "3,0,0,2"; }, 5));

            // An editor holding the file open with no sharing makes it unreadable until it closes it.
            using (var editor = new FileStream(Host.ConfigPath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                byte[] text = System.Text.Encoding.ASCII.GetBytes("[Guns]\nPistol = 1\n");
                editor.Write(text, 0, text.Length);
                editor.Flush();
                // FileMode.Create empties the file, and FileShare.None blocks reads until the
                // stream closes, so the plug-in logs a retry.
                Assert.True(Host.RunFramesUntil(delegate { return Host.Log.ToString().Contains("Couldn't read the config yet, retrying"); }, 5));
            }
            // Only Pistol's line is read again. Rifle stays at its earlier 0, because a reload
            // sets only the keys present in the file.
            Assert.True(Host.RunFramesUntil(delegate { return Host.Tickets(handler) == "1,0,0,2"; }, 5));
        }
    }
}
