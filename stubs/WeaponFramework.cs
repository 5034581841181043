// Stand-in for the Weapon Framework mod: its weapon registry and its spawn weights, with the
// spawning it does from them. Only the members the plug-in calls, and the host's part.
using System;
using System.Collections.Generic;
using BepInEx;

namespace WeaponFramework
{
    /// <summary>
    /// Host part: the framework as a plug-in, so the loader lists it under its id.
    /// </summary>
    [BepInPlugin("stickfight.weaponframework", "Weapon Framework", "1.0.0")]
    public class FrameworkPlugin : BaseUnityPlugin
    {
    }

    /// <summary>
    /// A weapon the framework knows.
    /// </summary>
    public class WeaponInfo
    {
        public string Id;
        public string Name;
        public string Category;
        public int DefaultTickets;
        public int Index;
        public string MenuLabel;
        public string OriginalName;
    }

    /// <summary>
    /// The weapons, and an event raised once their list exists.
    /// </summary>
    public static class WeaponRegistry
    {
        public static readonly List<WeaponInfo> All = new List<WeaponInfo>();

        public static event Action Ready;

        /// <summary>
        /// Host part: the list is complete. Raises Ready once, then builds the spawn bag.
        /// </summary>
        public static void RaiseReady()
        {
            Action ready = Ready;
            Ready = null;
            if (ready != null)
            {
                ready();
            }
            SpawnWeights.Refresh();
        }
    }

    /// <summary>
    /// The spawn weights, taken from a provider, and the bag drawn from.
    /// </summary>
    public static class SpawnWeights
    {
        private static readonly List<WeaponInfo> bag = new List<WeaponInfo>();
        private static readonly Random random = new Random();
        private static Func<WeaponInfo, int> getWeight;
        private static Action<WeaponInfo, int> setWeight;

        public static void SetProvider(string name, Func<WeaponInfo, int> get, Action<WeaponInfo, int> set)
        {
            getWeight = get;
            setWeight = set;
        }

        /// <summary>
        /// Reads the weights again: each weapon gets the provider's tickets, or its default where
        /// the provider gives -1.
        /// </summary>
        public static void Refresh()
        {
            bag.Clear();
            foreach (WeaponInfo weapon in WeaponRegistry.All)
            {
                int tickets = getWeight == null ? -1 : getWeight(weapon);
                for (int i = 0; i < (tickets < 0 ? weapon.DefaultTickets : tickets); i++)
                {
                    bag.Add(weapon);
                }
            }
        }

        /// <summary>
        /// Host part: the weights menu writes a weapon's weight through the provider.
        /// </summary>
        public static void SetWeight(WeaponInfo weapon, int tickets)
        {
            setWeight(weapon, tickets);
            Refresh();
        }

        /// <summary>
        /// Host part: draws one ticket, or null when the bag is empty.
        /// </summary>
        public static WeaponInfo Draw()
        {
            return bag.Count == 0 ? null : bag[random.Next(bag.Count)];
        }
    }
}
