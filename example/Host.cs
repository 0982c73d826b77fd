// The example host: loads the plug-in as the loader does and plays the game and its player, one
// command a line.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using TenantEviction;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// Wraps a City and rebuilds it on each load, keeping Bought across rebuilds. Commands change
    /// the city directly, as the game's own code would, and each frame advances the game clock and
    /// runs the engine's components.
    /// </summary>
    public class Host
    {
        public City City;
        // The addresses the player bought, which stay theirs across a load.
        public readonly HashSet<string> Bought = new HashSet<string>();

        /// <summary>
        /// The root path must be set before the plug-in is constructed, since BasePlugin builds its
        /// config path from it. Loading before the first city means the plug-in's patches are in
        /// place when Start calls OnStartGame.
        /// </summary>
        public Host(string gameDir)
        {
            Paths.BepInExRootPath = Path.Combine(Path.GetFullPath(gameDir), "BepInEx");
            new TenantEvictionPlugin().Load();
            Start(0f);
        }

        public static void Main(string[] args)
        {
            var host = new Host(args.Length > 0 ? args[0] : ".");
            // The game's first frame.
            host.Frame(0f);
            for (string line; (line = Console.ReadLine()) != null;) host.Do(line);
        }

        // A game starts on a city generated afresh, then the game runs OnStartGame.
        private void Start(float clock)
        {
            City?.Destroy();
            City = new City(clock, Bought);
            City.Murder.OnStartGame();
        }

        // One frame of the engine; the game clock moves with it.
        public void Frame(float seconds, params KeyCode[] keys)
        {
            // The clock moves before the engine runs, so components see the new time: a press at
            // time 0 runs at 0.02, the time the tests find stored.
            City.Session.gameTime += seconds;
            Engine.RunFrame(seconds, keys);
        }

        public void Do(string line)
        {
            // "go empty flat" splits into "go" and "empty flat"; a blank line gives one empty
            // word.
            string[] words = line.Trim().Split(' ', 2);
            string rest = words.Length > 1 ? words[1].Trim() : "";
            NewAddress address = City.Find(rest);
            switch (words[0].ToLowerInvariant())
            {
                case "":
                    return;
                // Guarded cases come first. When a guard fails, matching falls through to the
                // unguarded "wait", "go", "buy" or "show" below, which report the bad argument.
                case "go" when City.Places.TryGetValue(rest.ToLowerInvariant(), out var place):
                    City.Player.currentRoom = place.room;
                    City.Player.currentNode = place.node;
                    return;
                case "press":
                    var keys = new List<KeyCode>();
                    // "alt+y" gives LeftAlt and Y. Key names are parsed ignoring case, and an
                    // unknown key stops the command before any frame runs.
                    foreach (string key in rest.Split('+'))
                        if (key.ToLowerInvariant() == "alt") keys.Add(KeyCode.LeftAlt);
                        else if (Enum.TryParse(key, true, out KeyCode code)) keys.Add(code);
                        else { Console.WriteLine("Unknown key: " + key); return; }
                    Frame(0.02f, keys.ToArray());
                    return;
                case "wait" when float.TryParse(rest, NumberStyles.Float, CultureInfo.InvariantCulture, out float seconds):
                    // Runs whole one-second frames while i < seconds. "wait 2.5" runs three frames
                    // and moves the clock 3 seconds, while "wait 0" or a negative time runs none.
                    for (int i = 0; i < seconds; i++) Frame(1f);
                    return;
                case "menu":
                    // With no name, every entry is listed; with a name, the first entry of that
                    // name is invoked and the search stops.
                    foreach (var entry in QuickMenuHook.Entries())
                        if (rest == "") Console.WriteLine(entry.name + ": " + (entry.readout() ?? "(no label)"));
                        else if (entry.name == rest) { entry.invoke(); return; }
                    if (rest != "") Console.WriteLine("Unknown menu entry: " + rest);
                    return;
                // Only residences can be bought. The purchase is recorded in Bought, then
                // RemoveAllInhabitantFurniture runs as it would in the game, so the plug-in's
                // patch of it is exercised.
                case "buy" when address?.residence != null:
                    address.owners.Add(City.Player);
                    City.Player.apartmentsOwned.Add(address);
                    City.Gameplay.forSale.Remove(address);
                    Bought.Add(address.name);
                    address.RemoveAllInhabitantFurniture();
                    return;
                case "load":
                    float clock = City.Session.gameTime;
                    // "load" alone keeps the current clock; "load 100" starts the new game at 100
                    // seconds.
                    if (rest != "" && !float.TryParse(rest, NumberStyles.Float, CultureInfo.InvariantCulture, out clock))
                    {
                        Console.WriteLine("Not a time: " + rest);
                        return;
                    }
                    Start(clock);
                    Frame(0f);
                    return;
                case "show" when address != null:
                    Show(address);
                    return;
                case "wait":
                    Console.WriteLine("Not a time: " + rest);
                    return;
                case "go":
                case "buy":
                case "show":
                    Console.WriteLine("Unknown name: " + rest);
                    return;
                default:
                    Console.WriteLine("Unknown command: " + words[0]);
                    return;
            }
        }

        private void Show(NewAddress address)
        {
            static string Names(IEnumerable<UnityEngine.Object> all) => string.Join(", ", all.Select(o => o.name)) is var s && s != "" ? s : "-";
            Console.WriteLine($"{address.name}: {(City.Gameplay.forSale.Contains(address) ? "for sale" : "not for sale")}");
            Console.WriteLine("  inhabitants: " + Names(address.inhabitants));
            Console.WriteLine("  owners: " + Names(address.owners));
            Console.WriteLine("  items: " + Names(City.LyingAt(address).Select(it => it.preset)));
            foreach (Citizen c in City.Lived[address])
                Console.WriteLine($"  {c.name}: home {c.home?.name ?? "-"}, residence {c.residence?.address.name ?? "-"}, " +
                    $"bed {(c.sleepPosition != null ? "yes" : "-")}, keys {Names(c.keyring)}, " +
                    $"goals {Names(c.ai.goals.Select(g => g.gameLocation))}, AI ticks {c.ai.ticks}");
        }
    }
}
