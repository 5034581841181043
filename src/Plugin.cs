using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace SpawnRates
{
    /// <summary>
    /// Allows changing the rate weapons are spawned at.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency(FrameworkGuid, BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "stickfight.spawnratechanger";
        public const string Name = "Spawn Rate Changer";
        public const string Version = "1.1.1";

        /// <summary>
        /// The soft dependency's id; it also decides at Awake which path runs.
        /// </summary>
        private const string FrameworkGuid = "stickfight.weaponframework";

        internal static ManualLogSource Log;
        internal static Plugin Instance;
        internal static bool WithFramework;

        private FileSystemWatcher watcher;
        private volatile bool fileChanged;

        private void Awake()
        {
            Log = Logger;
            Instance = this;
            // Decided once at load; the Harmony patches and the bridge never both run, so each
            // weight has one writer.
            WithFramework = Chainloader.PluginInfos.ContainsKey(FrameworkGuid);

            if (WithFramework)
            {
                FrameworkBridge.Start();
            }
            else
            {
                // Only without the framework, because the framework does the spawning itself and
                // patching the game as well would apply weights twice.
                new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
            }

            // A helper object that stays through level loads and picks up edits to the config file.
            var go = new GameObject("SpawnRateChangerManager");
            DontDestroyOnLoad(go);
            // Hidden and not saved so the object stays out of scene saves and the hierarchy;
            // DontDestroyOnLoad keeps the poller alive across levels.
            go.hideFlags = HideFlags.HideAndDontSave;
            go.AddComponent<ReloadPoller>();

            try
            {
                watcher = new FileSystemWatcher(Path.GetDirectoryName(Config.ConfigFilePath), Path.GetFileName(Config.ConfigFilePath));
                watcher.NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName | NotifyFilters.Size;
                // Watcher events come on a worker thread, so they only set a volatile flag; the
                // config is read on Unity's main thread by the poller.
                watcher.Changed += delegate { fileChanged = true; };
                watcher.Created += delegate { fileChanged = true; };
                watcher.Renamed += delegate { fileChanged = true; };
                watcher.EnableRaisingEvents = true;
            }
            catch (Exception e)
            {
                Log.LogWarning("Can't watch the config file; edits take effect after a restart. " + e.Message);
            }

            Log.LogInfo(Name + " " + Version + " loaded" + (WithFramework ? " (spawn weights for Weapon Framework)." : "."));
        }

        /// <summary>
        /// Reads and clears the flag. An event landing between the check and the clear is lost, but
        /// the delayed reload that follows still reads the latest file.
        /// </summary>
        internal bool TakeFileChanged()
        {
            if (!fileChanged)
            {
                return false;
            }
            fileChanged = false;
            return true;
        }
    }

    /// <summary>
    /// Rereads the config a moment after the file changes, then applies it.
    /// </summary>
    internal class ReloadPoller : MonoBehaviour
    {
        private const float Delay = 0.5f;
        private float reloadAt = -1f;

        private void Update()
        {
            Plugin plugin = Plugin.Instance;
            if (plugin == null)
            {
                return;
            }

            if (plugin.TakeFileChanged())
            {
                // Each new change pushes the reload back, so a burst of writes from an editor
                // gives one reload 0.5 s after the last of them.
                reloadAt = Time.realtimeSinceStartup + Delay;
            }

            // -1 means no reload is pending; a real time is never negative, so it can't be
            // confused with a deadline.
            if (reloadAt < 0f || Time.realtimeSinceStartup < reloadAt)
            {
                return;
            }
            // Cleared before reading, so a throwing Reload doesn't leave the old deadline to fire
            // again every frame.
            reloadAt = -1f;

            try
            {
                plugin.Config.Reload();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Couldn't read the config yet, retrying: " + e.Message);
                // Editors often hold the file open or write it in steps, so a failed read is tried
                // again half a second later rather than dropped.
                reloadAt = Time.realtimeSinceStartup + Delay;
                return;
            }
            Plugin.Log.LogInfo("Config reloaded.");

            if (Plugin.WithFramework)
            {
                FrameworkBridge.Refresh();
            }
            else
            {
                Rates.Rebuild();
            }
        }
    }

    /// <summary>
    /// Rebuilds the game's spawn bag from the config after the game has built it.
    /// </summary>
    [HarmonyPatch]
    internal static class Rates
    {
        /// <summary>
        /// Each ticket is one list element, so the cap bounds the bag at 1000 entries per weapon.
        /// </summary>
        internal const int MaxWeight = 1000;

        /// <summary>
        /// Private game fields and methods are reached by name; a rename in the game breaks these
        /// at type init, not at compile time.
        /// </summary>
        private static readonly AccessTools.FieldRef<WeaponSelectionHandler, List<byte>> s_Bag =
            AccessTools.FieldRefAccess<WeaponSelectionHandler, List<byte>>("m_WeaponRaritiesArray");
        private static readonly AccessTools.FieldRef<WeaponSelectionHandler, List<WeaponSelectionHandler.SingleWeaponUI>> s_Weapons =
            AccessTools.FieldRefAccess<WeaponSelectionHandler, List<WeaponSelectionHandler.SingleWeaponUI>>("m_Weapons");
        private static readonly System.Reflection.MethodInfo s_IsActive =
            AccessTools.Method(typeof(WeaponSelectionHandler), "GetActiveStateForWeapon");
        private static readonly System.Reflection.MethodInfo s_Generate =
            AccessTools.Method(typeof(WeaponSelectionHandler), "GenerateWeaponRarityArray");

        private static readonly Dictionary<WeaponSelectionHandler.SingleWeaponUI, ConfigEntry<int>> s_Entries =
            new Dictionary<WeaponSelectionHandler.SingleWeaponUI, ConfigEntry<int>>();

        private static WeaponSelectionHandler s_Handler;
        private static bool s_LastBuiltOnline;
        private static string s_LastOdds;

        /// <summary>
        /// Runs after the game builds the list of weapons: makes a config entry for each of them.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)] // run after other mods' patches
        [HarmonyPatch(typeof(WeaponSelectionHandler), "InitWeaponList")]
        private static void AfterInit(WeaponSelectionHandler __instance)
        {
            s_Handler = __instance;
            // The handler can run InitWeaponList again, and keys are the UI objects of that run,
            // so old ones are dropped.
            s_Entries.Clear();

            ConfigFile config = Plugin.Instance.Config;
            bool saveOnSet = config.SaveOnConfigSet;
            // Saving is switched off during the loop so binding many entries writes the file once
            // at the end, not once per weapon.
            config.SaveOnConfigSet = false;
            try
            {
                var names = new HashSet<string>();
                foreach (WeaponSelectionHandler.SingleWeaponUI ui in s_Weapons(__instance))
                {
                    string category = Clean(ui.Category);
                    string weapon = Clean(ui.WeaponName);
                    if (category.Length == 0)
                    {
                        category = "Other";
                    }
                    if (weapon.Length == 0)
                    {
                        weapon = "Weapon " + ui.WeaponIndex;
                    }

                    // Two weapons with the same name in a category get the number added to the second.
                    if (!names.Add(category + "\n" + weapon))
                    {
                        weapon = weapon + " " + ui.WeaponIndex;
                        names.Add(category + "\n" + weapon);
                    }

                    s_Entries[ui] = config.Bind(
                        category,
                        weapon,
                        -1,
                        new ConfigDescription(
                            "Spawn weight (tickets in the draw; bigger = more common). -1 = unchanged (game: " + ui.Rarity +
                            ", other mods may change it), 0 = never.",
                            new AcceptableValueRange<int>(-1, MaxWeight)));
                }

                config.Save();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Failed to make config entries: " + e);
            }
            finally
            {
                // Put back even on failure, so other code using this ConfigFile keeps the setting
                // it had.
                config.SaveOnConfigSet = saveOnSet;
            }

            Plugin.Log.LogInfo("Spawn weights for " + s_Entries.Count + " weapons in " + config.ConfigFilePath);
        }

        /// <summary>
        /// Runs after the game builds the spawn bag: applies the configured rates to it.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)] // run after other mods' patches
        [HarmonyPatch(typeof(WeaponSelectionHandler), "GenerateWeaponRarityArray")]
        private static void AfterGenerate(WeaponSelectionHandler __instance)
        {
            // Recorded before the early return so BeforeDraw can tell when the mode has changed
            // since this bag was built.
            s_LastBuiltOnline = MatchmakingHandler.IsNetworkMatch;
            if (s_LastBuiltOnline)
            {
                return; // online matches keep the game's bag
            }

            try
            {
                List<byte> bag = s_Bag(__instance);
                if (bag == null)
                {
                    return;
                }

                foreach (KeyValuePair<WeaponSelectionHandler.SingleWeaponUI, ConfigEntry<int>> pair in s_Entries)
                {
                    int weight = pair.Value.Value;
                    if (weight < 0)
                    {
                        continue; // keep the game's (and other mods') weight for this weapon
                    }

                    byte index = pair.Key.WeaponIndex;
                    // Every existing ticket for the weapon is removed first, so the weight
                    // replaces the game's count rather than adding to it; 0 leaves none.
                    bag.RemoveAll(delegate(byte b) { return b == index; });
                    // Disabled weapons get no tickets even with a weight, matching the game's own
                    // rule.
                    if ((bool)s_IsActive.Invoke(__instance, new object[] { pair.Key }))
                    {
                        for (int i = 0; i < weight; i++)
                        {
                            bag.Add(index);
                        }
                    }
                }

                LogOdds(bag);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Failed to apply spawn weights: " + e);
            }
        }

        /// <summary>
        /// Rebuilds the bag when switching between offline and online modes before the next spawn.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(WeaponSelectionHandler), "GetRandomWeaponIndex")]
        private static void BeforeDraw(WeaponSelectionHandler __instance)
        {
            // Rebuilding on a mode switch stops an offline bag being used online or the reverse;
            // the rebuild runs AfterGenerate again, which records the new mode.
            if (s_LastBuiltOnline != MatchmakingHandler.IsNetworkMatch)
            {
                s_Generate.Invoke(__instance, null);
            }
        }

        /// <summary>
        /// Applies the config again to the bag the game currently has.
        /// </summary>
        internal static void Rebuild()
        {
            if (s_Handler == null)
            {
                return;
            }

            try
            {
                // Runs the game's own generator so the postfix reapplies the weights on a fresh
                // bag; calling it through reflection still goes through the Harmony patch.
                s_Generate.Invoke(s_Handler, null);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Failed to rebuild the spawn bag: " + e);
            }
        }

        /// <summary>
        /// Logs the share each weapon has of the bag now, when it changes.
        /// </summary>
        private static void LogOdds(List<byte> bag)
        {
            var counts = new Dictionary<byte, int>();
            foreach (byte b in bag)
            {
                int n;
                counts.TryGetValue(b, out n);
                counts[b] = n + 1;
            }

            var sb = new StringBuilder("Spawn odds:");
            if (bag.Count == 0)
            {
                sb.Append(" nothing can spawn");
            }
            foreach (WeaponSelectionHandler.SingleWeaponUI ui in s_Entries.Keys)
            {
                int n;
                if (counts.TryGetValue(ui.WeaponIndex, out n))
                {
                    // Example: a bag of 4 tickets with 1 for a weapon shows 25%. Weapons with no
                    // tickets are left out.
                    sb.AppendFormat(" {0} {1:0.#}%,", ui.WeaponName, 100f * n / bag.Count);
                }
            }

            string line = sb.ToString().TrimEnd(',');
            if (line == s_LastOdds)
            {
                // Bags are rebuilt often; logging only changes keeps the log readable.
                return;
            }
            s_LastOdds = line;
            Plugin.Log.LogInfo(line);
        }

        /// <summary>
        /// Takes out characters that can't be written in a config file, and trims the rest.
        /// </summary>
        private static string Clean(string s)
        {
            if (s == null)
            {
                return "";
            }
            var sb = new StringBuilder();
            foreach (char c in s)
            {
                // '=' ends a setting name, and a line break, a backslash, or a quote or
                // brackets around a name make the file not readable when run again.
                if ("=\n\t\r\\\"'[]".IndexOf(c) < 0)
                {
                    sb.Append(c);
                }
            }
            return sb.ToString().Trim();
        }
    }
}
