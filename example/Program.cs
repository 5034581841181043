// The start: does the mod loader's and the game's part. Loads the plug-in (with --framework, after
// the Weapon Framework stand-in), gives it the weapons from the file, then runs frames, about 60 a
// second, and takes commands from its input: draw N, online, offline, set ID N, quit.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using BepInEx.Bootstrap;
using SpawnRates;
using UnityEngine;
using WeaponFramework;

/// <summary>
/// Runs the plug-in outside the game. The weapon list is filled before the selection handler or
/// Ready starts, because both build the spawn bag from the list at that moment. All game work then
/// runs on this thread, between frames.
/// </summary>
internal static class Program
{
    private static int Main(string[] args)
    {
        bool framework = Array.IndexOf(args, "--framework") >= 0;
        string path = null;
        // Every argument that is not the flag overwrites path, so the last one wins. For example,
        // "a.txt --framework b.txt" reads b.txt.
        foreach (string arg in args)
        {
            if (arg != "--framework")
            {
                path = arg;
            }
        }
        if (path == null)
        {
            Console.WriteLine("usage: Example [--framework] WEAPONS_FILE");
            return 2;
        }

        if (framework)
        {
            // LoadPlugin lists a plug-in's GUID before it runs Awake, so the framework is already
            // in Chainloader.PluginInfos when the plug-in's Awake runs.
            Chainloader.LoadPlugin(typeof(FrameworkPlugin));
        }
        Chainloader.LoadPlugin(typeof(Plugin));

        // One weapon a line: id | category | name | rarity | on or off | menu label (optional).
        WeaponSelectionHandler handler = null;
        foreach (string line in File.ReadAllLines(path))
        {
            string[] f = line.Split('|');
            // A line starting with '#' is skipped even if it has five fields. A line with fewer
            // than five '|' fields is skipped too.
            if (line.TrimStart().StartsWith("#") || f.Length < 5)
            {
                continue;
            }
            // Trimming lets "on " and " 10" match and parse. A rarity that isn't a number makes
            // int.Parse throw and ends the program.
            for (int i = 0; i < f.Length; i++)
            {
                f[i] = f[i].Trim();
            }
            if (framework)
            {
                // An "off" weapon gets 0 default tickets but stays in the registry. For example,
                // "pistol | Guns | Pistol | 10 | off" gives DefaultTickets 0. Index is the
                // weapon's position in the list.
                WeaponRegistry.All.Add(new WeaponInfo
                {
                    Id = f[0],
                    Category = f[1],
                    Name = f[2],
                    OriginalName = f[2],
                    DefaultTickets = f[4] == "on" ? int.Parse(f[3]) : 0,
                    Index = WeaponRegistry.All.Count,
                    MenuLabel = f.Length > 5 ? f[5] : null
                });
            }
            else
            {
                // WeaponIndex is the weapon's position in GameWeapons, which Draw uses to look the
                // name back up.
                WeaponSelectionHandler.GameWeapons.Add(new WeaponSelectionHandler.SingleWeaponUI
                {
                    Category = f[1],
                    WeaponName = f[2],
                    Rarity = int.Parse(f[3]),
                    On = f[4] == "on",
                    WeaponIndex = (byte)WeaponSelectionHandler.GameWeapons.Count
                });
            }
        }
        if (framework)
        {
            // RaiseReady runs Ready once, then builds the bag, so weights set during Ready count
            // in the first bag.
            WeaponRegistry.RaiseReady();
        }
        else
        {
            // Awake copies GameWeapons and builds the bag here. In framework mode handler stays
            // null, which makes Draw use the framework's bag.
            handler = new GameObject("WeaponSelection").AddComponent<WeaponSelectionHandler>();
        }

        var commands = new ConcurrentQueue<string>();
        // Console.ReadLine blocks, so input is read on its own thread and handed over through the
        // queue.
        var input = new Thread(delegate()
        {
            string command;
            while ((command = Console.ReadLine()) != null)
            {
                commands.Enqueue(command.Trim());
            }
            // When input ends, "quit" is queued so the loop returns instead of running forever.
            commands.Enqueue("quit");
        });
        // As a background thread, it doesn't keep the process alive after Main returns.
        input.IsBackground = true;
        input.Start();

        while (true)
        {
            string command;
            // Every queued command runs before the next frame.
            while (commands.TryDequeue(out command))
            {
                string[] words = command.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                int n;
                // These match the whole trimmed line, so "quit now" falls through to the help
                // text.
                if (command == "quit")
                {
                    return 0;
                }
                else if (command == "online" || command == "offline")
                {
                    MatchmakingHandler.IsNetworkMatch = command == "online";
                    Console.WriteLine("Match is " + command + ".");
                }
                else if (words.Length == 2 && words[0] == "draw" && int.TryParse(words[1], out n))
                {
                    Draw(n, handler);
                }
                else if (words.Length == 3 && words[0] == "set" && int.TryParse(words[2], out n))
                {
                    // WeaponRegistry.All is filled only with --framework, so without it "set"
                    // finds nothing. An unknown ID is ignored silently.
                    WeaponInfo w = WeaponRegistry.All.Find(delegate(WeaponInfo x) { return x.Id == words[1]; });
                    if (w != null)
                    {
                        SpawnWeights.SetWeight(w, n);
                    }
                }
                else if (command.Length > 0)
                {
                    // Empty lines are ignored. Any other unknown command prints this help.
                    Console.WriteLine("Commands: draw N, online, offline, set ID N (with --framework), quit.");
                }
            }
            // Each frame calls Update on every live component, then sleeps 16 ms, about 60 frames
            // a second.
            Engine.RunFrame();
            Thread.Sleep(16);
        }
    }

    /// <summary>
    /// Draws n weapons as the game or the framework does and prints how often each came.
    /// </summary>
    private static void Draw(int n, WeaponSelectionHandler handler)
    {
        var counts = new SortedDictionary<string, int>();
        for (int i = 0; i < n; i++)
        {
            // An empty bag counts as "nothing", so "draw 3" on an empty bag prints "nothing: 3".
            string name = "nothing";
            if (handler == null)
            {
                WeaponInfo w = SpawnWeights.Draw();
                name = w == null ? name : w.Name;
            }
            else
            {
                int index = handler.GetRandomWeaponIndex();
                name = index < 0 ? name : WeaponSelectionHandler.GameWeapons[index].WeaponName;
            }
            int count;
            // For a new name TryGetValue leaves count at 0, so the first hit stores 1.
            counts.TryGetValue(name, out count);
            counts[name] = count + 1;
        }
        foreach (KeyValuePair<string, int> pair in counts)
        {
            Console.WriteLine("  " + pair.Key + ": " + pair.Value);
        }
    }
}
