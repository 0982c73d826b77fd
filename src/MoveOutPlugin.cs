/*
 * Lets the player remove the non-player inhabitants of the residential address they stand in,
 * strip those people's plans tied to it, and try to list it for sale, using Alt+Y or a menu entry.
 * EvictionController.Update finds the player, runs queued follow-up passes and calls TryEvict.
 * TryEvict checks the target, then calls EvictOccupants and TrySpawnSaleNote, and records each
 * listed address in a text store keyed by city seed. After a game starts, PostLoadPatch reads this
 * city's entries, re-evicts any address that has inhabitants again, and re-lists those the player
 * does not own.
 */
using BepInEx;
using BepInEx.Unity.IL2CPP;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace TenantEviction
{
    /// <summary>
    /// Sets the shared logger and store path used by the other classes, adds the controller
    /// component and applies the post-load Harmony patch.
    /// </summary>
    [BepInPlugin("alnotra.tenanteviction", "Tenant Eviction", "1.0.2")]
    public class TenantEvictionPlugin : BasePlugin
    {
        internal const string VER = "1.0.2";
        internal static ManualLogSource Log;
        /// <summary>
        /// Text file of "citySeed|addressName" lines, one per listed address; it is set in Load, so
        /// every store read or write depends on Load having run first.
        /// </summary>
        internal static string StorePath;

        public override void Load()
        {
            Log = base.Log;
            StorePath = Path.Combine(Paths.BepInExRootPath, "tenant-eviction-store.txt");

            AddComponent<EvictionController>();
            Harmony.CreateAndPatchAll(typeof(PostLoadPatch));
            Log.LogInfo($"Tenant Eviction {VER} loaded");
        }
    }

    public class EvictionController : MonoBehaviour
    {
        /// <summary>
        /// Pointer constructor that the IL2CPP interop layer uses to wrap the native object.
        /// </summary>
        public EvictionController(IntPtr ptr) : base(ptr) { }

        private Player _player;

        /// <summary>
        /// Set on every Update, so it stays null until the first frame; QuickMenuHook reaches the
        /// controller only through this field.
        /// </summary>
        internal static EvictionController Instance;

        /// <summary>
        /// Each evicted person gets this many queued re-applications: the first at 5 s after
        /// eviction, then every 30 s, so the last runs at 5 + 9 × 30 = 275 s. That comes on top of
        /// the immediate application.
        /// </summary>
        private const int MoveOutPasses = 10;
        private const float FirstPassDelay = 5f;
        private const float PassInterval = 30f;

        private class PendingMoveOut
        {
            public Human Human;
            public NewAddress Address;
            public float Due;
            public int Passes;
        }

        /// <summary>
        /// Static, so queued jobs belong to the type rather than to a component instance; they are
        /// drained only while Update runs with a player present.
        /// </summary>
        private static readonly List<PendingMoveOut> Pending = new List<PendingMoveOut>();

        public void Update()
        {
            Instance = this;
            // Searched each frame until found, then cached; until then nothing below runs,
            // including pending passes.
            if (_player == null)
                _player = FindObjectOfType<Player>();
            if (_player == null)
                return;

            ProcessPendingMoveOuts();

            if (Input.GetKeyDown(KeyCode.Y))
            {
                if (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt))
                {
                    TryEvict();
                }
            }
        }

        /// <summary>
        /// Refuses, in this order, when there is no node, no floor, no matching address, a
        /// non-residence, the player's home or the player's hotel room; only after all checks pass
        /// are occupants removed.
        /// </summary>
        private void TryEvict()
        {
            var node = _player.currentNode;
            if (node == null)
            {
                L("No current node");
                return;
            }

            var floor = node.floor;
            if (floor == null)
            {
                L("No floor on node");
                return;
            }

            var address = FindAddressPlayerIsIn(floor);
            if (address == null)
            {
                L("No address at player position");
                Notify("No apartment here to evict");
                return;
            }

            if (address.residence == null)
            {
                L("Refused: not a residence (" + address.name + ")");
                Notify(address.name + " is not an apartment, nobody to evict");
                return;
            }

            if (_player.home != null && _player.home == address)
            {
                L("Refused: target is the player's home (" + address.name + ")");
                Notify("You can't evict yourself from your own home");
                return;
            }

            var hotelRoom = Toolbox.Instance?.GetHotelRoom(_player);
            if (hotelRoom != null && hotelRoom.GetAddress() == address)
            {
                L("Refused: target is the player's hotel room (" + address.name + ")");
                Notify("You can't evict yourself from your hotel room");
                return;
            }

            L("Target: " + address.name);
            // Null inhabitant lists count as 0; for example 3 before and 0 after gives removed =
            // 3.
            var before = address.inhabitants?.Count ?? 0;

            EvictOccupants(address, _player);

            var removed = before - (address.inhabitants?.Count ?? 0);

            // Occupants are already evicted at this point, so a missing controller leaves the
            // address emptied but not listed, not stored and with no on-screen message.
            var gc = FindObjectOfType<GameplayController>();
            if (gc == null)
            {
                L("GameplayController not found");
                return;
            }

            var listed = TrySpawnSaleNote(address, gc);
            // Only listed addresses are stored, so the post-load hook revisits only these.
            if (listed)
                AppendStore(address.name);

            if (removed > 0)
            {
                Notify(listed
                    ? $"Evicted {removed} tenant(s) from {address.name}. Now for sale."
                    : $"Evicted {removed} tenant(s) from {address.name}. Could not list it for sale.");
            }
            else
            {
                Notify(listed
                    ? $"{address.name} is already empty and for sale"
                    : $"{address.name} is empty but could not be listed for sale");
            }

            L("Done");
        }

        private static void Notify(string text)
        {
            try
            {
                // Display errors are caught and logged, so a failed message never aborts an
                // eviction.
                InterfaceController.Instance?.NewGameMessage(InterfaceController.GameMessageType.Text, 0, text);
            }
            catch (Exception x)
            {
                L("On-screen message failed: " + x.Message);
            }
        }

        /// <summary>
        /// Copies inhabitants into an array first, because RemoveInhabitant changes the list being
        /// read. Each non-player is removed, marked homeless, loses home and key, and gets a queued
        /// move-out. Owners are then dropped only if they were among those evicted, so owners
        /// living elsewhere stay.
        /// </summary>
        internal static void EvictOccupants(NewAddress address, Player player)
        {
            // The null-forgiving read below is reached only when n > 0, which means the list
            // exists.
            int n = address.inhabitants?.Count ?? 0;
            var humans = new Human[n];
            for (int i = 0; i < n; i++)
                humans[i] = address.inhabitants![i];

            // An empty address is only logged; owner cleanup and ownership recalculation still
            // run.
            if (n == 0)
            {
                L("No inhabitants, already vacant");
            }

            foreach (var human in humans)
            {
                if (human == null)
                    continue;
                if (player != null && human == player)
                {
                    L("  Skipping player");
                    continue;
                }

                L("  Evicting: " + human.name);

                address.RemoveInhabitant(human);
                human.isHomeless = true;
                human.home = null;
                human.RemoveFromKeyring(address);
                ApplyMoveOut(human, address, true);
            }

            if (address.owners != null)
            {
                // Walks from the end, so if RemoveOwner shrinks this list the indexes still to
                // visit are unaffected.
                for (int idx = address.owners.Count - 1; idx >= 0; idx--)
                {
                    var owner = address.owners[idx];
                    if (owner == null)
                        continue;
                    if (player != null && owner == player)
                    {
                        L("  Skipping player as owner");
                        continue;
                    }
                    bool evicted = false;
                    // Compares against the snapshot, not the live list, which no longer holds the
                    // removed inhabitants.
                    foreach (var h in humans)
                    {
                        if (h == owner)
                        {
                            evicted = true;
                            break;
                        }
                    }
                    if (evicted)
                    {
                        L("  Removing owner: " + owner.name);
                        address.RemoveOwner(owner);
                    }
                }
            }

            address.CalculateRoomOwnership();
        }

        /// <summary>
        /// The mode file is reread on every call. A missing file, blank content or any read error
        /// gives "goals"; other text comes back trimmed and lower-cased, and ApplyMoveOut sends
        /// unknown values to its default branch.
        /// </summary>
        internal static string ReadMode()
        {
            try
            {
                string path = Path.Combine(Paths.BepInExRootPath, "tenant-eviction-mode.txt");
                if (!File.Exists(path))
                    return "goals";
                string m = File.ReadAllText(path).Trim().ToLowerInvariant();
                return m.Length == 0 ? "goals" : m;
            }
            catch
            {
                return "goals";
            }
        }

        private void ProcessPendingMoveOuts()
        {
            // Runs backwards, so RemoveAt(i) does not shift entries still to be visited.
            for (int i = Pending.Count - 1; i >= 0; i--)
            {
                var job = Pending[i];
                if (Time.time < job.Due)
                    continue;
                // A job whose human has become null is dropped without counting a pass.
                if (job.Human == null)
                {
                    Pending.RemoveAt(i);
                    continue;
                }

                ApplyMoveOut(job.Human, job.Address, false);
                job.Passes++;
                // Passes are counted after each run; the job leaves the queue on its tenth pass,
                // otherwise it is rescheduled from now.
                if (job.Passes >= MoveOutPasses)
                    Pending.RemoveAt(i);
                else
                    job.Due = Time.time + PassInterval;
            }
        }

        /// <summary>
        /// Collects matching goals first and removes them afterwards, so Remove never runs while
        /// the list is being indexed. A goal matches if either its location or its passed location
        /// is this address. Returns 0 when the human has no AI or goal list.
        /// </summary>
        private static int RemoveGoalsAt(Human h, NewAddress address)
        {
            var list = h.ai?.goals;
            if (list == null)
                return 0;
            var drop = new List<NewAIGoal>();

            for (int i = 0; i < list.Count; i++)
            {
                var g = list[i];
                if (g == null)
                    continue;
                if (g.gameLocation == address || g.passedGameLocation == address)
                    drop.Add(g);
            }

            foreach (var g in drop)
                g.Remove();

            return drop.Count;
        }

        /// <summary>
        /// Applies the move-out chosen by the mode file. The queue flag is true only when called
        /// from EvictOccupants; passes from ProcessPendingMoveOuts pass false, so they never queue
        /// more jobs. Even mode "none" still queues.
        /// </summary>
        private static void ApplyMoveOut(Human h, NewAddress address, bool queue)
        {
            switch (ReadMode())
            {
                case "none":
                    break;
                case "aitick":
                    h.ai?.AITick(true, true);
                    break;
                case "setresidence":
                    h.SetResidence(null);
                    h.ai?.AITick(true, true);
                    break;
                case "goals":
                default:
                    // ReadMode is called again here and in the log line, so each call rereads the
                    // file.
                    if (ReadMode() != "goals")
                        L("  Unknown mode '" + ReadMode() + "', using goals");
                    int removed = RemoveGoalsAt(h, address);
                    h.ai?.AITick(true, true);
                    if (removed > 0)
                        L("  Removed " + removed + " plan(s) at " + address.name + " for " + h.name);
                    break;
            }

            if (queue)
            {
                // Passes starts at 0, so ProcessPendingMoveOuts runs this job MoveOutPasses times.
                Pending.Add(new PendingMoveOut
                {
                    Human = h,
                    Address = address,
                    Due = Time.time + FirstPassDelay,
                });
            }
        }

        /// <summary>
        /// Returns true at once if already listed. Otherwise it briefly gives the residence a
        /// cloned preset with enableForSale set, runs CitizenBehaviour.UpdateForSale, then restores
        /// the original preset and destroys the clone. The result is whether the address now
        /// appears in gc.forSale.
        /// </summary>
        internal static bool TrySpawnSaleNote(NewAddress address, GameplayController gc)
        {
            if (gc.forSale.Contains(address))
            {
                L("Already for sale: " + address.name);
                return true;
            }

            var resDef = address.residence;
            if (resDef == null)
            {
                L("No ResidenceController");
                return false;
            }

            var preset = resDef.preset;
            if (preset == null)
            {
                L("No preset on ResidenceController");
                return false;
            }

            // Clones the preset so only this residence sees the flag; every path after the swap
            // puts the original back and destroys the clone.
            var forSalePreset = UnityEngine.Object.Instantiate(preset);

            forSalePreset.enableForSale = true;
            resDef.preset = forSalePreset;

            var citizenBehaviour = UnityEngine.Object.FindObjectOfType<CitizenBehaviour>();
            if (citizenBehaviour == null)
            {
                resDef.preset = preset;
                UnityEngine.Object.Destroy(forSalePreset);
                L("No CitizenBehaviour found");
                return false;
            }

            // Logs -1 for a null list, so it reads differently from an empty one.
            L("inhabitants before UpdateForSale: " + (address.inhabitants?.Count ?? -1));
            L("owners before UpdateForSale: " + (address.owners?.Count ?? -1));

            citizenBehaviour.UpdateForSale();
            resDef.preset = preset;
            UnityEngine.Object.Destroy(forSalePreset);

            bool listed = gc.forSale.Contains(address);

            L(listed
                ? "Listed: " + address.name
                : "UpdateForSale did not list: " + address.name);

            return listed;
        }

        internal static string CityKey()
        {
            // Falls back to an empty key when no city data or seed is available; entries are then
            // grouped under that key.
            return CityData.Instance?.seed ?? "";
        }

        /// <summary>
        /// Reads the whole file, adds "seed|name" only if that exact line is absent, and rewrites
        /// the file. For example seed "abc" and "Flat 3" give "abc|Flat 3". It logs "Stored" for
        /// duplicates too, and any IO error is logged, not thrown.
        /// </summary>
        private static void AppendStore(string addressName)
        {
            try
            {
                var lines = File.Exists(TenantEvictionPlugin.StorePath)
                    ? new List<string>(File.ReadAllLines(TenantEvictionPlugin.StorePath))
                    : new List<string>();
                var entry = CityKey() + "|" + addressName;
                if (!lines.Contains(entry))
                {
                    lines.Add(entry);
                    File.WriteAllLines(TenantEvictionPlugin.StorePath, lines);
                }
                L("Stored: " + addressName);
            }
            catch (Exception ex)
            {
                L("Store write failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Throws if the file is missing or unreadable; the post-load caller catches this. A line
        /// without '|' is treated as belonging to the current city: it is returned and rewritten
        /// with the current key, so "Flat 3" becomes "abc|Flat 3". Other lines split at the first
        /// '|', so names that contain '|' survive.
        /// </summary>
        internal static List<string> ReadStoreForCity()
        {
            var result = new List<string>();
            string cityKey = CityKey();
            string[] all = File.ReadAllLines(TenantEvictionPlugin.StorePath);
            var keep = new List<string>();
            bool migrated = false;
            foreach (string line in all)
            {
                if (string.IsNullOrWhiteSpace(line))
                    continue;
                int p = line.IndexOf('|');
                if (p < 0)
                {
                    result.Add(line);
                    keep.Add(cityKey + "|" + line);
                    migrated = true;
                }
                else
                {
                    keep.Add(line);
                    if (line.Substring(0, p) == cityKey)
                        result.Add(line.Substring(p + 1));
                }
            }
            // The file is rewritten only when a line was migrated; blank lines are dropped only in
            // that rewrite.
            if (migrated)
            {
                File.WriteAllLines(TenantEvictionPlugin.StorePath, keep);
                L("Migrated old store entries to this city");
            }
            return result;
        }

        /// <summary>
        /// True if the address is the player's home, is in their owned-apartments list, or lists
        /// the player among its owners; false for a null player.
        /// </summary>
        internal static bool PlayerOwns(Player player, NewAddress address)
        {
            if (player == null)
                return false;
            if (player.home != null && player.home == address)
                return true;
            var apartments = player.apartmentsOwned;
            if (apartments != null)
            {
                for (int i = 0; i < apartments.Count; i++)
                {
                    if (apartments[i] == address)
                        return true;
                }
            }
            var owners = address.owners;
            if (owners != null)
            {
                for (int i = 0; i < owners.Count; i++)
                {
                    if (owners[i] == player)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns null to hide the menu entry: no floor or room, no residence, no inhabitants, or
        /// the player's home. The hotel-room check happens only when TryEvict runs.
        /// </summary>
        internal string EvictLabel()
        {
            var floor = _player?.currentNode?.floor;
            // Checking currentRoom here avoids the "currentRoom is null" log in
            // FindAddressPlayerIsIn on every label request.
            if (floor == null || _player.currentRoom == null)
                return null;
            var address = FindAddressPlayerIsIn(floor);
            if (address == null || address.residence == null)
                return null;
            if ((address.inhabitants?.Count ?? 0) == 0)
                return null;
            if (_player.home != null && _player.home == address)
                return null;
            return "Evict tenants";
        }

        internal void EvictFromMenu()
        {
            TryEvict();
        }

        /// <summary>
        /// Matches only addresses on the given floor whose object is the current room's
        /// gameLocation, by reference; the first match is returned.
        /// </summary>
        private NewAddress FindAddressPlayerIsIn(NewFloor floor)
        {
            if (floor.addresses == null || _player == null)
                return null;

            var playerRoom = _player.currentRoom;
            if (playerRoom == null)
            {
                L("Player currentRoom is null");
                return null;
            }

            for (int i = 0; i < floor.addresses.Count; i++)
            {
                var address = floor.addresses[i];
                if (address == null)
                    continue;

                if (playerRoom.gameLocation == address)
                    return address;
            }

            return null;
        }

        internal static void L(string msg) => TenantEvictionPlugin.Log.LogInfo("[TenantEviction] " + msg);
    }

    [HarmonyPatch(typeof(MurderController), "OnStartGame")]
    static class PostLoadPatch
    {
        /// <summary>
        /// Runs after MurderController.OnStartGame. It needs the store file, a GameplayController
        /// and a non-empty residence directory, and returns early without one.
        /// </summary>
        static void Postfix()
        {
            if (!File.Exists(TenantEvictionPlugin.StorePath))
                return;

            var gc = GameplayController.Instance;
            if (gc == null)
            {
                EvictionController.L("GameplayController.Instance null at hook");
                return;
            }

            var cityData = CityData.Instance;
            if (cityData?.residenceDirectory == null)
            {
                EvictionController.L("residenceDirectory null at hook");
                return;
            }

            if (cityData.residenceDirectory.Count == 0)
            {
                EvictionController.L("residenceDirectory empty at hook, skipping");
                return;
            }

            List<string> stored;
            try
            {
                stored = EvictionController.ReadStoreForCity();
            }
            catch (Exception ex)
            {
                EvictionController.L("Store read failed: " + ex.Message);
                return;
            }

            EvictionController.L($"Post-load: checking {stored.Count} stored address(es) for this city");

            foreach (var addressName in stored)
            {
                if (string.IsNullOrWhiteSpace(addressName))
                    continue;

                ResidenceController resDef = null;
                // Linear lookup by address name; if names repeat, the first residence wins.
                for (int i = 0; i < cityData.residenceDirectory.Count; i++)
                {
                    if (cityData.residenceDirectory[i]?.address?.name == addressName)
                    {
                        resDef = cityData.residenceDirectory[i];
                        break;
                    }
                }

                if (resDef == null)
                {
                    EvictionController.L("Not found in residenceDirectory: " + addressName);
                    continue;
                }

                var address = resDef.address;
                // The player may be null here; then no hotel room is found, PlayerOwns returns
                // false and EvictOccupants skips nobody.
                var plr = UnityEngine.Object.FindObjectOfType<Player>();
                var hotelRoom = plr != null ? Toolbox.Instance?.GetHotelRoom(plr) : null;

                if (hotelRoom != null && hotelRoom.GetAddress() == address)
                {
                    EvictionController.L("Post-load: skipping player's hotel room (" + addressName + ")");
                    continue;
                }

                // Re-evicts only addresses that have inhabitants again; this also queues new
                // move-out passes.
                if ((address.inhabitants?.Count ?? 0) > 0)
                {
                    EvictionController.L("Post-load: re-evicting " + addressName);
                    EvictionController.EvictOccupants(address, plr);
                }

                // Owned addresses are still emptied above if occupied, but they are not listed.
                if (EvictionController.PlayerOwns(plr, address))
                {
                    EvictionController.L("Post-load: player owns " + addressName + ", not listing");
                    continue;
                }

                // The result is ignored and nothing is written back, since the entry is already
                // stored.
                EvictionController.TrySpawnSaleNote(address, gc);
            }
        }
    }
}
