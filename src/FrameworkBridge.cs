using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using WeaponFramework;

namespace SpawnRates
{
    /// <summary>
    /// Provides the spawn weights to Weapon Framework, one config entry per weapon under [Weights];
    /// Weapon Framework does the spawning.
    /// </summary>
    internal static class FrameworkBridge
    {
        private const string Section = "Weights";

        // The entries made so far, by weapon id.
        private static readonly Dictionary<string, ConfigEntry<int>> entries =
            new Dictionary<string, ConfigEntry<int>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Runs at Awake: puts this plugin in as the provider of the spawn weights, then makes the
        /// entries once the weapon list exists.
        /// </summary>
        public static void Start()
        {
            // Get and Set read and write the config entries, so weights shown by the framework
            // stay the same as the ones in the file.
            SpawnWeights.SetProvider(Plugin.Name, Get, Set);
            // Entries are bound only when the registry is ready, because the weapon list doesn't
            // exist yet at Awake.
            WeaponRegistry.Ready += BindAll;
        }

        /// <summary>
        /// Has Weapon Framework apply the weights from the config again.
        /// </summary>
        public static void Refresh()
        {
            SpawnWeights.Refresh();
        }

        /// <summary>
        /// The tickets for a weapon in the spawn bag: -1 unchanged, 0 never, up to 1000 bigger chance.
        /// </summary>
        private static int Get(WeaponInfo w)
        {
            ConfigEntry<int> e = Entry(w);
            // A weapon with no entry reads as -1, which the framework takes as its own default.
            return e == null ? -1 : e.Value;
        }

        /// <summary>
        /// Writes the tickets for a weapon in the config.
        /// </summary>
        private static void Set(WeaponInfo w, int tickets)
        {
            ConfigEntry<int> e = Entry(w);
            if (e != null)
            {
                e.Value = tickets;
            }
        }

        /// <summary>
        /// The config entry for a weapon, made the first time it is needed.
        /// </summary>
        private static ConfigEntry<int> Entry(WeaponInfo w)
        {
            if (w == null)
            {
                return null;
            }
            ConfigEntry<int> entry;
            if (entries.TryGetValue(w.Id, out entry))
            {
                return entry;
            }

            ConfigFile config = Plugin.Instance.Config;
            bool saveOnSet = config.SaveOnConfigSet;
            // Saving is held off so a first Get during play doesn't write the file for each new
            // weapon; BindAll saves once at the end.
            config.SaveOnConfigSet = false;
            try
            {
                entry = config.Bind(
                    Section,
                    Key(w),
                    -1,
                    new ConfigDescription(
                        w.Name + " (" + w.Category + "). Spawn tickets: -1 = its default (" + w.DefaultTickets +
                        "), 0 = never, up to " + Rates.MaxWeight + ".",
                        new AcceptableValueRange<int>(-1, Rates.MaxWeight)));
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Couldn't make a weight entry for " + w.Id + " (it keeps its default): " + e.Message);
                entry = null;
            }
            finally
            {
                config.SaveOnConfigSet = saveOnSet;
            }

            // A failed bind is stored as null too, so it isn't tried again and doesn't log an
            // error on every lookup.
            entries[w.Id] = entry;

            // Carry over a weight saved by the old per-weapon settings, if there is one.
            if (entry != null && entry.Value < 0)
            {
                int old = OldWeight(config, w);
                if (old >= 0)
                {
                    entry.Value = old;
                    Plugin.Log.LogInfo("Carried over " + w.Name + " = " + old + " from the old per-row settings.");
                }
            }
            return entry;
        }

        /// <summary>
        /// The setting's name for the weapon: its id, cleaned.
        /// </summary>
        private static string Key(WeaponInfo w)
        {
            string id = Clean(w.Id);
            // An id made only of removed characters falls back to the index so no key is empty.
            return id.Length > 0 ? id : "weapon " + w.Index;
        }

        /// <summary>
        /// Makes the config entry for each weapon once the list exists, then tidies lines in the file.
        /// </summary>
        private static void BindAll()
        {
            ConfigFile config = Plugin.Instance.Config;
            bool saveOnSet = config.SaveOnConfigSet;
            config.SaveOnConfigSet = false;
            try
            {
                foreach (WeaponInfo w in WeaponRegistry.All)
                {
                    Entry(w);
                }
                // Runs after every entry is bound, so carried-over lines are gone already and only
                // lines of weapons with an entry are dropped.
                ForgetOldLines(config);
                config.Save();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Failed to make the weight entries: " + e);
            }
            finally
            {
                config.SaveOnConfigSet = saveOnSet;
            }

            Plugin.Log.LogInfo("Spawn weights for " + entries.Count + " weapons in [Weights] of " + config.ConfigFilePath);
        }

        /// <summary>
        /// The orphaned lines in the config file (lines whose entries are no longer used), if there are any.
        /// </summary>
        private static Dictionary<ConfigDefinition, string> Orphans(ConfigFile config)
        {
            // Read by reflection because the property isn't public in every BepInEx; null means
            // the running version lacks it and carry-over is skipped.
            PropertyInfo property = AccessTools.Property(typeof(ConfigFile), "OrphanedEntries");
            return property == null ? null : property.GetValue(config, null) as Dictionary<ConfigDefinition, string>;
        }

        /// <summary>
        /// The weight this mod saved for the weapon before, outside [Weights], or -1.
        /// </summary>
        private static int OldWeight(ConfigFile config, WeaponInfo w)
        {
            try
            {
                Dictionary<ConfigDefinition, string> orphans = Orphans(config);
                if (orphans == null)
                {
                    return -1;
                }
                // The weapon's menu label, or its original name.
                string name = Clean(w.MenuLabel ?? w.OriginalName);
                foreach (KeyValuePair<ConfigDefinition, string> pair in orphans)
                {
                    // Lines in [Weights] are never old lines; names are compared after the same
                    // cleaning both sides got when written.
                    if (pair.Key.Section == Section || !string.Equals(Clean(pair.Key.Key), name, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    int value;
                    if (int.TryParse(pair.Value.Trim(), out value) && value >= 0)
                    {
                        // Removed at once so the old line isn't read again or saved back. The
                        // method returns right after, so the loop doesn't go on over the changed
                        // dictionary.
                        orphans.Remove(pair.Key);
                        // Old values above the range are clamped to MaxWeight so they pass the entry's
                        // acceptable range.
                        return Math.Min(value, Rates.MaxWeight);
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Couldn't read the old settings: " + e.Message);
            }
            return -1;
        }

        /// <summary>
        /// Takes out of the config file the old per-weapon lines, outside [Weights], of weapons that
        /// now have an entry.
        /// </summary>
        private static void ForgetOldLines(ConfigFile config)
        {
            try
            {
                Dictionary<ConfigDefinition, string> orphans = Orphans(config);
                if (orphans == null || orphans.Count == 0)
                {
                    return;
                }

                // The names of the weapons that have an entry.
                var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (WeaponInfo w in WeaponRegistry.All)
                {
                    ConfigEntry<int> entry;
                    if (entries.TryGetValue(w.Id, out entry) && entry != null)
                    {
                        names.Add(Clean(w.MenuLabel ?? w.OriginalName));
                    }
                }

                // Collected first and removed later, because a Dictionary can't change while it is
                // being enumerated.
                var drop = new List<ConfigDefinition>();
                foreach (KeyValuePair<ConfigDefinition, string> pair in orphans)
                {
                    if (pair.Key.Section != Section && names.Contains(Clean(pair.Key.Key)))
                    {
                        drop.Add(pair.Key);
                    }
                }
                foreach (ConfigDefinition d in drop)
                {
                    orphans.Remove(d);
                }
                if (drop.Count > 0)
                {
                    Plugin.Log.LogInfo("Removed " + drop.Count + " old per-row lines from the config (the weights are under [Weights] now).");
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Couldn't tidy the old settings: " + e.Message);
            }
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
                if ("=\n\t\r\\\"'[]".IndexOf(c) < 0)
                {
                    sb.Append(c);
                }
            }
            return sb.ToString().Trim();
        }
    }
}
