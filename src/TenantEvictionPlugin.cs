using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace TenantEviction
{
    [BepInPlugin("alnotra.tenanteviction", "Tenant Eviction", VER)]
    public class TenantEvictionPlugin : BasePlugin
    {
        internal const string VER = "1.1.5";

        internal static ManualLogSource Log;
        internal static string StorePath;
        internal static ConfigEntry<bool> RemovePersonalItems;
        internal static ConfigEntry<bool> KeepFurniture;

        public override void Load()
        {
            // Log is set first, because every later step writes through L.
            Log = base.Log;
            RemovePersonalItems = Config.Bind("Eviction", "RemovePersonalItems", true,
                "When tenants are evicted, their own things in the apartment (wallet, work ID, shoes, " +
                "letters to or from them) go with them. Items the game needs, such as case evidence, stay.");
            KeepFurniture = Config.Bind("Eviction", "KeepFurnitureWhenBought", true,
                "When you buy an apartment you evicted, its furnishings stay: bathroom things, kitchen " +
                "things, the calendar, books. The game clears all of that on purchase.");
            StorePath = Path.Combine(Paths.BepInExRootPath, "tenant-eviction-store.txt");

            AddComponent<EvictionController>();
            Harmony.CreateAndPatchAll(typeof(PostLoadPatch));
            Harmony.CreateAndPatchAll(typeof(KeepFurniturePatch));
            Log.LogInfo($"Tenant Eviction {VER} loaded");
        }
    }

    // Alt+Y on a tenanted address: the citizens there are removed and the
    // apartment is put on the market.
    public class EvictionController : MonoBehaviour
    {
        private Player _player;
        internal static EvictionController Instance;

        // Preset-name words for the things a tenant carries and for their papers.
        // Furniture words are left out: they would catch fittings that belong in
        // the apartment.
        private static readonly string[] CarriedKinds =
        {
            "wallet", "purse", "handbag", "backpack", "briefcase", "idcard", "id card",
            "workid", "work id", "passport", "shoe", "keys", "keyring", "diary",
            "necklace", "earring", "lipstick", "wristwatch", "pocketwatch",
        };
        private static readonly string[] PaperKinds =
        {
            "letter", "envelope", "postcard", "note", "memo", "addressbook", "statement",
            "bill", "certificate", "birthdaycard", "receipt", "prescription", "notice",
            "shoppinglist", "document", "diary",
        };
        // Words that read as paper but are furniture or other things.
        private static readonly string[] NotPaper =
        {
            "calendar", "clock", "newspaper", "magazine", "book", "storagebox",
            "syncdisk", "noteonboard", "citizen",
        };
        /// <summary>
        /// The move-out runs 10 times after eviction: the first 5 seconds after, then every 30
        /// seconds.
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
        private static readonly List<PendingMoveOut> Pending = new List<PendingMoveOut>();
        private static readonly HashSet<string> skippedLogged = new HashSet<string>();
        private static string StorePath => TenantEvictionPlugin.StorePath;

        /// <summary>
        /// Il2CppInterop creates the component through this pointer constructor.
        /// </summary>
        public EvictionController(IntPtr ptr) : base(ptr) { }

        public void Update()
        {
            // This is set every frame for the quick-menu delegates to reach.
            Instance = this;
            // Player.Instance can be null until a game is running, so it is tried again each
            // frame.
            if (_player == null) _player = Player.Instance;
            if (_player == null) return;
            // Pending move-outs advance every frame, whether or not a key is pressed.
            ProcessPendingMoveOuts();
            if (Input.GetKeyDown(KeyCode.Y))
            {
                if (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt))
                    TryEvict();
            }
        }

        private void TryEvict()
        {
            NewNode node = _player.currentNode;
            if (node == null) { L("No current node"); return; }
            NewFloor floor = node.floor;
            if (floor == null) { L("No floor on node"); return; }

            NewAddress target = FindAddressPlayerIsIn(floor);
            if (target == null) { L("No address at player position"); Notify("No apartment here to evict"); return; }
            if (target.residence == null) { L("Refused: not a residence (" + target.name + ")"); Notify(target.name + " is not an apartment, nobody to evict"); return; }
            if (_player.home != null && _player.home == target)
            {
                L("Refused: target is the player's home (" + target.name + ")");
                Notify("You can't evict yourself from your own home");
                return;
            }
            // A flat the player owns is refused too, as the post-load pass never lists one.
            if (PlayerOwns(_player, target))
            {
                L("Refused: the player owns the target (" + target.name + ")");
                Notify("You can't evict anyone from an apartment you own");
                return;
            }
            // An address used as the player's hotel room is refused like a home.
            var room = Toolbox.Instance?.GetHotelRoom(_player);
            if (room != null && room.GetAddress() == target)
            {
                L("Refused: target is the player's hotel room (" + target.name + ")");
                Notify("You can't evict yourself from your hotel room");
                return;
            }

            L("Target: " + target.name);
            int occupants = target.inhabitants?.Count ?? 0;
            EvictOccupants(target, _player);
            // The count comes from the list size before and after, so a skipped player or a null
            // entry is not counted. Three listed with the player among them gives 2.
            int removed = occupants - (target.inhabitants?.Count ?? 0);

            GameplayController gc = UnityEngine.Object.FindObjectOfType<GameplayController>();
            if (gc == null) { L("GameplayController not found"); return; }

            bool listed = TrySpawnSaleNote(target, gc);
            // Only a listed address is stored, so the post-load pass never repeats an eviction
            // that could not be listed.
            if (listed) AppendStore(target.name);

            if (removed > 0)
                Notify(listed
                    ? $"Evicted {removed} tenant(s) from {target.name}. Now for sale."
                    : $"Evicted {removed} tenant(s) from {target.name}. Could not list it for sale.");
            else
                Notify(listed
                    ? target.name + " is already empty and for sale"
                    : target.name + " is empty but could not be listed for sale");
            L("Done");
        }

        // A plain on-screen line through the game's own message feed, so the
        // action reads the same way as every other in-game notification.
        private static void Notify(string text)
        {
            try
            {
                InterfaceController.Instance?.NewGameMessage(
                    InterfaceController.GameMessageType.notification,
                    0, text, InterfaceControls.Icon.target, null,
                    false, default, -1, 0f, null,
                    GameMessageController.PingOnComplete.No, null, null, null);
            }
            catch (Exception e) { L("On-screen message failed: " + e.Message); }
        }

        // Snapshots the occupants, removes each as an inhabitant, marks them
        // homeless, takes the address off their keyring, detaches their record
        // links and starts their move-out. Owners who lived there are removed too.
        internal static void EvictOccupants(NewAddress address, Player player)
        {
            int n = address.inhabitants?.Count ?? 0;
            Human[] occupants = new Human[n];
            // The occupants are copied before the loop because RemoveInhabitant can shrink
            // address.inhabitants while it runs. The copy also matches items and owners to the
            // evicted citizens later.
            for (int i = 0; i < n; i++) occupants[i] = address.inhabitants[i];
            if (n == 0) L("No inhabitants, already vacant");

            foreach (Human h in occupants)
            {
                if (h == null) continue;
                if (player != null && h == player) { L("  Skipping player"); continue; }
                L("  Evicting: " + h.name);
                address.RemoveInhabitant(h);
                h.isHomeless = true;
                h.home = null;
                h.RemoveFromKeyring(address);
                Detach(h, address);
                ApplyMoveOut(h, address, true);
            }

            // This runs after every occupant is detached and uses the snapshot, so the evicted
            // citizens still count as tenants.
            if (TenantEvictionPlugin.RemovePersonalItems.Value) RemovePersonalItems(address, occupants, player);

            if (address.owners != null)
                for (int k = address.owners.Count - 1; k >= 0; k--)
                {
                    Human o = address.owners[k];
                    if (o == null) continue;
                    if (player != null && o == player) { L("  Skipping player as owner"); continue; }
                    // Only owners who were among the occupants lose ownership. An owner living
                    // elsewhere keeps it.
                    bool wasInhabitant = false;
                    foreach (Human h in occupants)
                        if (h == o) { wasInhabitant = true; break; }
                    if (wasInhabitant) { L("  Removing owner: " + o.name); address.RemoveOwner(o); }
                }

            // This runs once, after inhabitants and owners are final, so the rooms are assigned
            // from the final lists.
            address.CalculateRoomOwnership();
        }

        // Cuts one evicted citizen's record links: residence off if it points at
        // this address, and the bed if it stands in this address.
        internal static void Detach(Human h, NewAddress address)
        {
            try
            {
                // A residence that points at a different address is left as it is.
                if (h.residence != null && h.residence.address == address)
                {
                    h.residence = null;
                    L("  Cleared residence of " + h.name);
                }
            }
            catch (Exception e) { L("  Residence: " + e.Message); }
            try
            {
                Interactable bed = h.sleepPosition;
                // The bed counts as in the apartment if either its node or its spawn node lies
                // there.
                if (bed != null && (bed.node?.gameLocation == address || bed.spawnNode?.gameLocation == address))
                {
                    h.sleepPosition = null;
                    L("  Cleared bed of " + h.name);
                }
            }
            catch (Exception e) { L("  Bed: " + e.Message); }
        }

        // Removes what a citizen owns in the apartment: their own letters and papers,
        // plus their wallet, work ID, shoes and the like. Anything the game will not
        // let go of is carried off by its owner or left in place.
        private static void RemovePersonalItems(NewAddress address, Human[] tenants, Player player)
        {
            try
            {
                HashSet<int> tenantIds = new HashSet<int>();
                // The player is never treated as a tenant. If no tenant remains, nothing is
                // removed.
                foreach (Human h in tenants) if (h != null && (player == null || h != player)) tenantIds.Add(h.humanID);
                if (tenantIds.Count == 0) return;
                Il2CppSystem.Collections.Generic.List<Interactable> dir = CityData.Instance?.interactableDirectory;
                if (dir == null) return;

                List<Interactable> chosen = new List<Interactable>();
                for (int i = 0; i < dir.Count; i++)
                {
                    Interactable it = dir[i];
                    // Items in someone's inventory are not lying in the apartment, so they are
                    // skipped.
                    if (it == null || it.inInventory != null) continue;
                    // The parentheses make Paper apply to both the writer and the receiver branch,
                    // because && binds tighter than ||.
                    bool toTheirOwn =
                        (it.writer != null && tenantIds.Contains(it.writer.humanID) ||
                         it.reciever != null && tenantIds.Contains(it.reciever.humanID)) && Paper(it);
                    // Carried things and papers that belong to a tenant.
                    bool carriedByThem = it.belongsTo != null && tenantIds.Contains(it.belongsTo.humanID) && (Carried(it) || Paper(it));
                    if (!toTheirOwn && !carriedByThem) continue;
                    // The item's node, or its spawn node when it has none, must be this address. A
                    // tenant's things elsewhere in the city are untouched.
                    NewGameLocation home = it.node?.gameLocation ?? it.spawnNode?.gameLocation;
                    if (home == null || home != address) continue;
                    // Part of an integrated piece of furniture stays put.
                    if (IsPartOfFurniture(it)) continue;
                    chosen.Add(it);
                }

                int removed = 0, kept = 0, carried = 0;
                Dictionary<string, int> byKind = new Dictionary<string, int>();
                List<string> keptKinds = new List<string>();
                Dictionary<int, Human> byId = new Dictionary<int, Human>();
                foreach (Human h in tenants) if (h != null) byId[h.humanID] = h;
                foreach (Interactable it in chosen)
                {
                    try
                    {
                        if (it.IsSafeToDelete(false))
                        {
                            // The kind is read before SafeDelete, while the item is still intact.
                            string kind = it.preset?.name ?? it.name ?? "?";
                            it.SafeDelete(false);
                            removed++;
                            byKind[kind] = byKind.TryGetValue(kind, out int c) ? c + 1 : 1;
                        }
                        else
                        {
                            // Things they owned come with them rather than staying as the tenant's.
                            if (it.belongsTo != null && byId.TryGetValue(it.belongsTo.humanID, out Human owner))
                            {
                                // Items the game will not delete go into their owner's inventory.
                                // Only items with no evicted owner are counted as kept.
                                it.SetInInventory(owner);
                                carried++;
                                continue;
                            }
                            kept++;
                            keptKinds.Add(it.preset?.name ?? it.name);
                        }
                    }
                    catch { kept++; }
                }
                L($"  Personal items: removed {removed}, taken along {carried}, kept {kept} the game wanted to keep" + (keptKinds.Count > 0 ? " (" + string.Join(", ", keptKinds) + ")" : ""));
                if (byKind.Count > 0)
                {
                    List<string> parts = new List<string>();
                    foreach (var kv in byKind) parts.Add(kv.Value > 1 ? $"{kv.Key} x{kv.Value}" : kv.Key);
                    L("  Removed: " + string.Join(", ", parts));
                }
            }
            catch (Exception e) { L("  Personal items: " + e.Message); }
        }

        // True for letters and papers: a readable preset or a paper word in its
        // name, unless the name marks it as one of the NotPaper things.
        private static bool Paper(Interactable it)
        {
            InteractablePreset preset = it.preset;
            string name = (preset?.name ?? "").ToLowerInvariant();
            foreach (string bad in NotPaper)
                if (name.Contains(bad) && !name.Contains("addressbook")) return false;
            // NotPaper is checked before readingEnabled, so a readable book or calendar is still
            // not paper.
            if (preset != null && preset.readingEnabled) return true;
            foreach (string word in PaperKinds)
                if (name.Contains(word)) return true;
            return false;
        }

        // Things a person carries and would take away with them.
        private static bool Carried(Interactable it)
        {
            string name = (it.preset?.name ?? "").ToLowerInvariant();
            // "ring" is matched as the whole name, because as a substring it would catch any
            // preset name that contains it.
            if (name == "ring") return true;
            foreach (string word in CarriedKinds)
                if (name.Contains(word)) return true;
            return false;
        }

        // True when the thing is one of a furniture piece's integrated
        // interactables, so deleting it would damage the piece itself.
        private static bool IsPartOfFurniture(Interactable it)
        {
            try
            {
                Il2CppSystem.Collections.Generic.List<Interactable> siblings = it.furnitureParent?.integratedInteractables;
                for (int i = 0; siblings != null && i < siblings.Count; i++)
                    if (siblings[i] != null && siblings[i].Pointer == it.Pointer) return true;
            }
            catch { return true; }
            return false;
        }

        // Which way the evicted citizen is made to leave. "goals" removes every plan
        // at the apartment and re-ticks; "aitick" only re-ticks; "setresidence" clears
        // the residence through SetResidence and re-ticks; "none" changes nothing.
        // Switch by writing a word into tenant-eviction-mode.txt; no world reload needed.
        internal static string ReadMode()
        {
            try
            {
                string path = Path.Combine(Paths.BepInExRootPath, "tenant-eviction-mode.txt");
                // A missing file, an empty file or a read error all give "goals". Since the file
                // is read on every move-out, a change takes effect at the next pass.
                if (!File.Exists(path)) return "goals";
                string m = File.ReadAllText(path).Trim().ToLowerInvariant();
                return m.Length == 0 ? "goals" : m;
            }
            catch { return "goals"; }
        }

        // Runs the due passes: each queued citizen is moved out again, up to
        // MoveOutPasses times, PassInterval seconds apart.
        private void ProcessPendingMoveOuts()
        {
            // The loop runs backwards because entries are removed inside it.
            for (int i = Pending.Count - 1; i >= 0; i--)
            {
                PendingMoveOut pen = Pending[i];
                if (Time.time < pen.Due) continue;
                // A citizen object that no longer exists compares equal to null, and its entry is
                // dropped.
                if (pen.Human == null) { Pending.RemoveAt(i); continue; }
                // queue is false here, so a re-pass never adds another entry.
                ApplyMoveOut(pen.Human, pen.Address, false);
                pen.Passes++;
                // The first move-out runs at once from EvictOccupants. The queued passes then fall
                // at 5, 35, 65 and so on up to 275 seconds, which makes 11 moves in all.
                if (pen.Passes >= MoveOutPasses) Pending.RemoveAt(i);
                else pen.Due = Time.time + PassInterval;
            }
        }

        // Removes the citizen's plans aimed at the evicted address and returns
        // how many went.
        private static int RemoveGoalsAt(Human h, NewAddress address)
        {
            Il2CppSystem.Collections.Generic.List<NewAIGoal> goals = h.ai?.goals;
            if (goals == null) return 0;
            // Goals are collected first and removed afterwards, because goal.Remove can change the
            // goals list during the loop.
            List<NewAIGoal> doomed = new List<NewAIGoal>();
            for (int g = 0; g < goals.Count; g++)
            {
                NewAIGoal goal = goals[g];
                if (goal == null) continue;
                // Goals are matched by either their location or their passed location.
                if (goal.gameLocation == address || goal.passedGameLocation == address) doomed.Add(goal);
            }
            foreach (NewAIGoal goal in doomed) goal.Remove();
            return doomed.Count;
        }

        private static void ApplyMoveOut(Human h, NewAddress address, bool queue)
        {
            string mode = ReadMode();
            if (mode == "none") return;
            if (mode == "aitick")
            {
                h.ai?.AITick(true, true);
            }
            else if (mode == "setresidence")
            {
                h.SetResidence(null, true);
                h.ai?.AITick(true, true);
            }
            else
            {
                // An unknown word falls back to "goals" on every pass and logs each time.
                if (mode != "goals") L("  Unknown mode '" + mode + "', using goals");
                int removed = RemoveGoalsAt(h, address);
                h.ai?.AITick(true, true);
                if (removed > 0) L($"  Removed {removed} plan(s) at {address.name} for {h.name}");
            }
            // Due uses Time.time, the same clock that ProcessPendingMoveOuts compares against.
            if (queue) Pending.Add(new PendingMoveOut { Human = h, Address = address, Due = Time.time + FirstPassDelay });
        }

        // Reruns the game's own listing pass with a forSale copy of the apartment's
        // residence preset, so CitizenBehaviour.UpdateForSale lists the address
        // through its own checks; the original preset is put back afterwards.
        internal static bool TrySpawnSaleNote(NewAddress address, GameplayController gc)
        {
            // An address already on sale counts as listed, so it is still stored.
            if (gc.forSale.Contains(address)) { L("Already for sale: " + address.name); return true; }
            ResidenceController rc = address.residence;
            if (rc == null) { L("No ResidenceController"); return false; }
            ResidencePreset basePreset = rc.preset;
            if (basePreset == null) { L("No preset on ResidenceController"); return false; }
            // The copy keeps enableForSale off the preset asset itself, which other residences may
            // share.
            ResidencePreset forSalePreset = UnityEngine.Object.Instantiate(basePreset);
            forSalePreset.enableForSale = true;
            rc.preset = forSalePreset;
            CitizenBehaviour cb = UnityEngine.Object.FindObjectOfType<CitizenBehaviour>();
            if (cb == null) { rc.preset = basePreset; UnityEngine.Object.Destroy(forSalePreset); L("No CitizenBehaviour found"); return false; }
            L($"inhabitants before UpdateForSale: {address.inhabitants?.Count ?? -1}");
            L($"owners before UpdateForSale: {address.owners?.Count ?? -1}");
            cb.UpdateForSale();
            // The original preset is put back right after the pass, so only this run sees the
            // flag. The copy is destroyed so repeated evictions leave no copies behind.
            rc.preset = basePreset;
            UnityEngine.Object.Destroy(forSalePreset);
            // Success is judged by the forSale list, since UpdateForSale's own checks may decline
            // the address.
            bool listed = gc.forSale.Contains(address);
            L(listed ? "Listed: " + address.name : "UpdateForSale did not list: " + address.name);
            return listed;
        }

        // Identifies the city a store line belongs to, so an address listed in this
        // city is not re-evicted in another city that happens to use the same
        // building name.
        internal static string CityKey()
        {
            return CityData.Instance?.seed ?? "";
        }

        // The running world's clock, stamped onto each store entry. Without a
        // session, or on an error, it reads as float.MaxValue.
        internal static float Now()
        {
            try { return SessionData.Instance != null ? SessionData.Instance.gameTime : float.MaxValue; }
            catch { return float.MaxValue; }
        }

        // The part after the city key is "name" or "name|time". A part without a
        // readable time comes back with -1.
        private static (string name, float time) Split(string rest)
        {
            int bar = rest.LastIndexOf('|');
            // bar > 0 requires a non-empty name, and LastIndexOf keeps earlier bars in the name.
            // "A|120.5" gives ("A", 120.5), and "A" gives ("A", -1).
            if (bar > 0 && float.TryParse(rest.Substring(bar + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out float t))
                return (rest.Substring(0, bar), t);
            return (rest, -1f);
        }

        // Records the address for this city with the current game time. An earlier
        // entry for the same address is replaced, keeping the earlier of the two times.
        private static void AppendStore(string addressName)
        {
            try
            {
                List<string> storeContent = File.Exists(StorePath)
                    ? new List<string>(File.ReadAllLines(StorePath)) : new List<string>();
                string city = CityKey();
                float now = Now();
                for (int i = storeContent.Count - 1; i >= 0; i--)
                {
                    // The city key runs up to the first bar. The name and time follow it.
                    int bar = storeContent[i].IndexOf('|');
                    if (bar < 0 || storeContent[i].Substring(0, bar) != city) continue;
                    var entry = Split(storeContent[i].Substring(bar + 1));
                    if (entry.name != addressName) continue;
                    // The earlier time is kept. For example, an entry stored at 100 and evicted
                    // again at 250 stays at 100, so a save made at 150 still treats the flat as
                    // evicted.
                    if (entry.time >= 0f && entry.time < now) now = entry.time;
                    storeContent.RemoveAt(i);
                }
                // "R" with the invariant culture writes a float that Split parses back to the same
                // value under any locale.
                storeContent.Add(city + "|" + addressName + "|" + now.ToString("R", CultureInfo.InvariantCulture));
                File.WriteAllLines(StorePath, storeContent);
                L($"Stored: {addressName} at game time {now:0.00}");
            }
            catch (Exception e) { L("Store write failed: " + e.Message); }
        }

        // Returns the evicted addresses stored for this city, in store order, and
        // gives store lines without a city key this city's key. A line with a
        // recorded moment beyond the clock was evicted later than this save, so it
        // is left out and the apartment stays for this save to evict again.
        internal static List<string> ReadStoreForCity()
        {
            List<string> names = new List<string>();
            string city = CityKey();
            // This throws when the store is missing or unreadable. Both callers check File.Exists
            // first and catch the error.
            string[] raw = File.ReadAllLines(StorePath);
            var migrated = new List<string>();
            bool anyMigrated = false;
            foreach (string rawLine in raw)
            {
                if (string.IsNullOrWhiteSpace(rawLine)) continue;
                int bar = rawLine.IndexOf('|');
                // A line with no bar is an old plain name. It counts for the first city loaded and
                // is rewritten with that city's key.
                if (bar < 0)
                {
                    names.Add(rawLine);
                    migrated.Add(city + "|" + rawLine);
                    anyMigrated = true;
                    continue;
                }
                // Lines for other cities are carried into the rewrite, so migrating never drops
                // them.
                migrated.Add(rawLine);
                if (rawLine.Substring(0, bar) != city) continue;
                var entry = Split(rawLine.Substring(bar + 1));
                // Without a session, Now is float.MaxValue, so no entry is skipped. The 0.01
                // margin keeps an entry stamped at this very moment from reading as later.
                if (entry.time >= 0f && entry.time > Now() + 0.01f)
                {
                    // Each name is logged once per run, because KeepFurniturePatch reads the store
                    // on every call.
                    if (skippedLogged.Add(entry.name))
                        L(entry.name + " was evicted later than this save: left alone");
                    continue;
                }
                names.Add(entry.name);
            }
            if (anyMigrated)
            {
                File.WriteAllLines(StorePath, migrated);
                L("Migrated old store entries to this city");
            }
            return names;
        }

        // True when the address is the player's home, is in the player's owned
        // apartments, or lists the player among its owners.
        internal static bool PlayerOwns(Player player, NewAddress address)
        {
            if (player == null) return false;
            if (player.home != null && player.home == address) return true;
            var owned = player.apartmentsOwned;
            if (owned != null)
                for (int i = 0; i < owned.Count; i++)
                    if (owned[i] == address) return true;
            if (address.owners != null)
                for (int i = 0; i < address.owners.Count; i++)
                    if (address.owners[i] == player) return true;
            return false;
        }

        // The menu entry's label: shown when the player stands in a tenanted
        // residence that is not their own home.
        internal string EvictLabel()
        {
            NewFloor floor = _player?.currentNode?.floor;
            if (floor == null || _player.currentRoom == null) return null;
            NewAddress a = FindAddressPlayerIsIn(floor);
            if (a == null || a.residence == null || (a.inhabitants?.Count ?? 0) == 0) return null;
            if (_player.home != null && _player.home == a) return null;
            return "Evict tenants";
        }

        internal void EvictFromMenu() => TryEvict();

        // Finds the building address the player is standing in by matching the
        // current room's gameLocation against the floor's address list.
        private NewAddress FindAddressPlayerIsIn(NewFloor floor)
        {
            if (floor.addresses == null || _player == null) return null;
            NewRoom room = _player.currentRoom;
            if (room == null) { L("Player currentRoom is null"); return null; }
            for (int i = 0; i < floor.addresses.Count; i++)
            {
                NewAddress addr = floor.addresses[i];
                if (addr != null && room.gameLocation == addr) return addr;
            }
            return null;
        }

        internal static void L(string msg) { TenantEvictionPlugin.Log.LogInfo("[TenantEviction] " + msg); }
    }

    // Repeats the eviction for the stored addresses once the game has started:
    // the pass runs when MurderController.OnStartGame finishes.
    [HarmonyPatch(typeof(MurderController), "OnStartGame")]
    internal static class PostLoadPatch
    {
        private static void Postfix()
        {
            if (!File.Exists(TenantEvictionPlugin.StorePath)) return;
            GameplayController gc = GameplayController.Instance;
            if (gc == null) { EvictionController.L("GameplayController.Instance null at hook"); return; }

            CityData cd = CityData.Instance;
            if (cd?.residenceDirectory == null) { EvictionController.L("residenceDirectory null at hook"); return; }
            // An empty directory means the city is not ready, so the whole pass is skipped.
            if (cd.residenceDirectory.Count == 0) { EvictionController.L("residenceDirectory empty at hook, skipping"); return; }

            List<string> names;
            try { names = EvictionController.ReadStoreForCity(); }
            catch (Exception e) { EvictionController.L("Store read failed: " + e.Message); return; }
            EvictionController.L($"Post-load: checking {names.Count} stored address(es) for this city");

            foreach (string name in names)
            {
                if (string.IsNullOrWhiteSpace(name)) continue;
                ResidenceController rc = null;
                for (int i = 0; i < cd.residenceDirectory.Count; i++)
                {
                    if (cd.residenceDirectory[i]?.address?.name == name) { rc = cd.residenceDirectory[i]; break; }
                }
                if (rc == null) { EvictionController.L("Not found in residenceDirectory: " + name); continue; }
                NewAddress address = rc.address;
                // pl can be null. Then no hotel room is skipped, no citizen is excluded as the
                // player, and nothing counts as owned.
                Player pl = UnityEngine.Object.FindObjectOfType<Player>();

                var playerRoom = pl != null ? Toolbox.Instance?.GetHotelRoom(pl) : null;
                if (playerRoom != null && playerRoom.GetAddress() == address)
                {
                    EvictionController.L("Post-load: skipping player's hotel room (" + name + ")");
                    continue;
                }

                // The load may have put inhabitants back into the address.
                if (address.inhabitants?.Count > 0)
                {
                    EvictionController.L("Post-load: re-evicting " + name);
                    EvictionController.EvictOccupants(address, pl);
                }

                // Citizens still linked to the address by home or residence without
                // being listed as its inhabitants.
                try
                {
                    Il2CppSystem.Collections.Generic.List<Citizen> citizens = cd.citizenDirectory;
                    for (int i = 0; citizens != null && i < citizens.Count; i++)
                    {
                        Citizen c = citizens[i];
                        if (c == null) continue;
                        if (pl != null && c == pl) continue;
                        bool linked = c.home == address
                            || c.residence != null && c.residence.address == address;
                        if (!linked) continue;
                        EvictionController.L("Post-load: " + c.name + " still linked to " + name + ", moving out");
                        // Only the home link is cleared here. The residence and bed are handled by
                        // Detach.
                        if (c.home == address) { c.home = null; c.isHomeless = true; }
                        c.RemoveFromKeyring(address);
                        EvictionController.Detach(c, address);
                    }
                }
                catch (Exception e) { EvictionController.L("Post-load link check: " + e.Message); }

                // A flat the player owns (home, owned apartments or owners list)
                // is not listed.
                if (EvictionController.PlayerOwns(pl, address))
                {
                    EvictionController.L("Post-load: player owns " + name + ", not listing");
                    continue;
                }

                // The result is not stored again, because the address is already in the store.
                EvictionController.TrySpawnSaleNote(address, gc);
            }
        }
    }

    // Skips the game's removal of inhabitant furniture for an address emptied by
    // eviction in this city, so its furnishings stay. Other addresses keep the
    // game's behaviour.
    [HarmonyPatch(typeof(NewGameLocation), "RemoveAllInhabitantFurniture")]
    internal static class KeepFurniturePatch
    {
        private static bool Prefix(NewGameLocation __instance)
        {
            try
            {
                // Returning true runs the game's own removal, and false skips it.
                if (!TenantEvictionPlugin.KeepFurniture.Value || __instance == null) return true;
                if (!File.Exists(TenantEvictionPlugin.StorePath)) return true;
                string name = __instance.name;
                // The match is by address name against this city's entries, and the store is
                // reread on every call.
                if (!EvictionController.ReadStoreForCity().Contains(name)) return true;
                EvictionController.L("Kept the furnishings of " + name + ": it was emptied by eviction");
                return false;
            }
            catch (Exception e)
            {
                // On any error, the game's own behaviour runs.
                EvictionController.L("Keep furniture: " + e.Message);
                return true;
            }
        }
    }
}
