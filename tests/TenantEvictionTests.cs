/*
 * Tests the eviction plug-in end to end through the example host, using helpers imported from the
 * static Game class: Fresh builds a new city, Do feeds host commands one line at a time, Output
 * holds what was printed, and Store and Cfg are files the plug-in writes. Most tests go to a
 * place, press Alt+Y or use the quick-menu entry, then check the city's links, the market, the
 * store lines "seed|address|time" and the printed messages. Later tests load a new game and check
 * that stored evictions are applied again from the OnStartGame hook.
 */
extern alias LibHarmony;
using System.IO;
using System.Linq;
using Example;
using TenantEviction;
using Xunit;
using static Game;

public class TenantEvictionTests
{
    [Fact]
    public void LoadBindsBothKeysAndPatchesBothGameMethods()
    {
        string cfg = File.ReadAllText(Cfg);
        // ConfigFile writes a missing default through Convert.ToString, which gives "False". The
        // lower-case "false" must therefore have been read from a file already there, while "True"
        // is the freshly written default.
        Assert.Contains("RemovePersonalItems = false", cfg);
        Assert.Contains("KeepFurnitureWhenBought = True", cfg);
        Assert.False(RemovePersonalItemsAtLoad);
        var patched = LibHarmony::HarmonyLib.Harmony.GetAllPatchedMethods().Select(m => m.Name).ToList();
        Assert.Contains("OnStartGame", patched);
        Assert.Contains("RemoveAllInhabitantFurniture", patched);
    }

    [Fact]
    public void AltYInATenantedFlatEvictsAndListsIt()
    {
        City city = Fresh();
        NewAddress flat = city.Find("Flat");
        ResidencePreset preset = flat.residence.preset;
        // The press is one 0.02-second frame from time 0, which is why the stored line ends in
        // 0.02.
        Do("go flat", "press alt+y");
        Assert.Empty(flat.inhabitants);
        Assert.All(city.Tenants, t => Assert.True(t.isHomeless && t.home == null && t.residence == null && t.sleepPosition == null && t.keyring.Count == 0));
        Assert.Equal(new[] { "Cy Vale" }, flat.owners.Select(o => o.name));
        Assert.Contains(flat, city.Gameplay.forSale);
        // The flat is listed directly. The shared preset is the same object and its enableForSale
        // is still false, so CitizenBehaviour's listing pass would not have added it.
        Assert.Same(preset, flat.residence.preset);
        Assert.False(preset.enableForSale);
        Assert.Equal("4417|Flat|0.02", File.ReadAllText(Store).Trim());
        Assert.Contains("[On screen] Evicted 2 tenant(s) from Flat. Now for sale.", Output);
    }

    [Theory]
    [InlineData("home", "You can't evict yourself from your own home")]
    [InlineData("hotel room", "You can't evict yourself from your hotel room")]
    [InlineData("shop", "Shop is not an apartment, nobody to evict")]
    [InlineData("street", "No apartment here to evict")]
    public void AltYIsRefusedAtHomeInTheHotelRoomInANonResidenceAndWithNoAddress(string place, string refusal)
    {
        City city = Fresh();
        Do("go " + place, "press alt+y");
        Assert.Contains("[On screen] " + refusal, Output);
        Assert.Empty(city.Gameplay.forSale);
        Assert.False(File.Exists(Store));
    }

    [Fact]
    public void EvictionSkipsThePlayerAndCountsAFlatAlreadyForSaleAsListed()
    {
        City city = Fresh();
        // With the player made an inhabitant, only the two tenants move out and the flat is
        // reported as not listed, so no store line is written for it. Empty flat, already listed,
        // is stored at 0.04, the time of the second 0.02 press.
        city.Find("Flat").inhabitants.Add(city.Player);
        city.Gameplay.forSale.Add(city.Find("Empty flat"));
        Do("go flat", "press alt+y", "go empty flat", "press alt+y");
        Assert.Contains("Evicted 2 tenant(s) from Flat. Could not list it for sale.", Output);
        Assert.Equal(new Human[] { city.Player }, city.Find("Flat").inhabitants);
        Assert.Contains("Already for sale: Empty flat", Output);
        Assert.Contains("Empty flat is already empty and for sale", Output);
        Assert.Equal("4417|Empty flat|0.04", File.ReadAllText(Store).Trim());
    }

    [Fact]
    public void PersonalItemsOfTheTenantsGoWithThem()
    {
        City city = Fresh();
        NewAddress flat = city.Find("Flat");
        // Each item probes one rule. The letter addressed to Ben and Ada's address book and ring
        // go, while her string lights and readable book stay. Her wallet at the shop stays because
        // it lies elsewhere, and her keys, already in her inventory, stay in the directory.
        city.Item("Letter", flat, null).reciever = city.Tenants[1];
        city.Item("AddressBook", flat, city.Tenants[0]);
        city.Item("Ring", flat, city.Tenants[0]);
        city.Item("StringLights", flat, city.Tenants[0]);
        city.Item("Book", flat, city.Tenants[0], true);
        city.Item("Wallet", city.Find("Shop"), city.Tenants[0]);
        city.Item("Keys", flat, city.Tenants[0]).inInventory = city.Tenants[0];
        Do("go flat", "press alt+y");
        Assert.Contains(city.Data.interactableDirectory, it => it.name == "Keys");
        Assert.Equal(new[] { "Bed", "Bed", "Calendar", "Envelope", "StringLights", "Book" }, Lying(city, "Flat"));
        Assert.Same(city.Tenants[1], city.Data.interactableDirectory.Single(it => it.name == "Note").inInventory);
        Assert.Equal(new[] { "Wallet" }, Lying(city, "Shop"));
    }

    [Fact]
    public void RemovePersonalItemsOffKeepsThemAll()
    {
        City city = Fresh();
        TenantEvictionPlugin.RemovePersonalItems.Value = false;
        Do("go flat", "press alt+y");
        Assert.Equal(new[] { "Bed", "Wallet", "Bed", "Wallet", "Letter", "Note", "Calendar", "Envelope" }, Lying(city, "Flat"));
    }

    /// <summary>
    /// Ada's residence is first pointed at another flat, so only "setresidence" clears it. The
    /// default and "goals" drop her flat goal and tick her AI once. " AITick\n", spaces and line
    /// break included, keeps both goals with one tick. "none" does neither, and the unknown "pack"
    /// falls back to goals with a message.
    /// </summary>
    [Theory]
    [InlineData(null, 1, 1, true)]
    [InlineData("goals", 1, 1, true)]
    [InlineData(" AITick\n", 2, 1, true)]
    [InlineData("setresidence", 2, 1, false)]
    [InlineData("none", 2, 0, true)]
    [InlineData("pack", 1, 1, true)]
    public void MoveOutFollowsTheWordInTheModeFile(string mode, int goalsLeft, int ticks, bool residenceKept)
    {
        City city = Fresh(mode);
        Citizen ada = city.Tenants[0];
        ada.residence = city.Find("Empty flat").residence;
        Do("go flat", "press alt+y");
        Assert.Equal(goalsLeft, ada.ai.goals.Count);
        Assert.Equal(ticks, ada.ai.ticks);
        Assert.Equal(residenceKept, ada.residence != null);
        Assert.Equal(mode == "pack", Output.Contains("Unknown mode 'pack', using goals"));
    }

    [Fact]
    public void MoveOutRunsTenPassesThenDropsTheJobAndDropsADestroyedCitizen()
    {
        City city = Fresh();
        // Ben gets one tick at eviction and none in the next 3 seconds. After Ada is destroyed,
        // the job runs on for Ben alone: ten more ticks bring him to 11 while Ada stays at 1, and
        // 100 more seconds add nothing once the job is dropped.
        Do("go flat", "press alt+y", "wait 3");
        Assert.Equal(1, city.Tenants[1].ai.ticks);
        UnityEngine.Object.Destroy(city.Tenants[0]);
        Do("wait 300");
        Assert.Equal(11, city.Tenants[1].ai.ticks);
        Assert.Equal(1, city.Tenants[0].ai.ticks);
        Do("wait 100");
        Assert.Equal(11, city.Tenants[1].ai.ticks);
    }

    [Fact]
    public void AfterALoadStoredFlatsAreEvictedAgain()
    {
        Fresh();
        Do("go flat", "press alt+y", "load");
        City city = Game.Host.City;
        Assert.Empty(city.Find("Flat").inhabitants);
        Assert.All(city.Tenants, t => Assert.Null(t.home));
        Assert.Contains(city.Find("Flat"), city.Gameplay.forSale);
    }

    [Fact]
    public void TheStoreKeepsOneLinePerCityAndAddressWithTheEarlierTime()
    {
        Fresh();
        // The second eviction comes at about 100.04 seconds: 0.02 for the first press, 100
        // waiting, the load keeping the clock, then 0.02 more. Yet the store keeps the one line
        // with 0.02.
        Do("go flat", "press alt+y", "wait 100", "load", "go flat", "press alt+y");
        Assert.Equal(new[] { "4417|Flat|0.02" }, File.ReadAllLines(Store));
    }

    /// <summary>
    /// Row one has a bare "Flat" line with no seed or time, which is applied and rewritten with
    /// this city's seed, while the other city's line is kept. Row two has only another city's line,
    /// so nothing is evicted. In row three, an eviction stored at 500 seconds is not applied to a
    /// game loaded at 100.
    /// </summary>
    [Theory]
    [InlineData("9999|Flat|0\nFlat", "load", true, "9999|Flat|0\n4417|Flat")]
    [InlineData("9999|Flat|0", "load", false, "9999|Flat|0")]
    [InlineData("4417|Flat|500", "load 100", false, "4417|Flat|500")]
    public void AfterALoadOldLinesJoinThisCityWhileOtherCitiesAndLaterEvictionsAreLeftAlone(string store, string load, bool evicted, string after)
    {
        Fresh();
        File.WriteAllText(Store, store + "\n");
        Do(load);
        Assert.Equal(evicted, Game.Host.City.Find("Flat").inhabitants.Count == 0);
        Assert.Equal(after.Split('\n'), File.ReadAllLines(Store));
    }

    [Fact]
    public void AfterALoadTheHotelRoomIsSkippedAndAnOwnedFlatIsEvictedButNotListed()
    {
        Fresh();
        // The flat is bought after eviction, so the rebuilt city gives it back to the player.
        // After loading, it is emptied but not listed, and the hand-written hotel room line is
        // left alone.
        Do("go flat", "press alt+y", "buy flat");
        File.AppendAllText(Store, "4417|Hotel room|0\n");
        Do("load");
        City city = Game.Host.City;
        Assert.Empty(city.Find("Flat").inhabitants);
        Assert.Empty(city.Gameplay.forSale);
    }

    [Fact]
    public void AfterALoadLinkedCitizensMoveOutUnlessTheCityIsNotReady()
    {
        Fresh();
        Do("go flat", "press alt+y", "load");
        City city = Game.Host.City;
        NewAddress flat = city.Find("Flat");
        // The landlord gets a home and a key at the flat without being an inhabitant, and Ada's
        // residence points back at it; running the hook again moves both out. Once the residence
        // directory is cleared, the hook skips and says so.
        city.Landlord.home = flat;
        city.Landlord.keyring.Add(flat);
        city.Tenants[0].residence = flat.residence;
        city.Murder.OnStartGame();
        Assert.True(city.Landlord.isHomeless && city.Landlord.home == null && city.Landlord.keyring.Count == 0);
        Assert.Null(city.Tenants[0].residence);
        city.Data.residenceDirectory.Clear();
        city.Murder.OnStartGame();
        Assert.Contains("residenceDirectory empty at hook, skipping", Output);
    }

    [Fact]
    public void ABoughtEvictedFlatKeepsItsFurnishings()
    {
        City city = Fresh();
        Do("go flat", "press alt+y", "buy flat");
        Assert.Equal(new[] { "Bed", "Bed", "Calendar", "Envelope" }, Lying(city, "Flat"));
    }

    [Fact]
    public void FurnishingsGoForAFlatNotEvictedOrWhenKeepFurnitureIsOff()
    {
        City city = Fresh();
        // The lamp in the never-evicted empty flat goes on purchase. Once KeepFurniture is off,
        // buying the evicted flat clears its furnishings too.
        city.Item("Lamp", city.Find("Empty flat"), null);
        Do("go flat", "press alt+y", "buy empty flat");
        Assert.Empty(Lying(city, "Empty flat"));
        TenantEvictionPlugin.KeepFurniture.Value = false;
        Do("buy flat");
        Assert.Empty(Lying(city, "Flat"));
    }

    [Fact]
    public void TheQuickMenuEntryEvicts()
    {
        City city = Fresh();
        Do("go flat");
        var entry = QuickMenuHook.Entries().Single();
        Assert.Equal("gtfo.evict", entry.name);
        Assert.Equal("Evict tenants", entry.readout());
        Do("menu gtfo.evict");
        Assert.Empty(city.Find("Flat").inhabitants);
    }

    [Theory]
    [InlineData("street")]
    [InlineData("shop")]
    [InlineData("empty flat")]
    [InlineData("home")]
    public void TheQuickMenuHasNoLabelWhereNobodyIsToBeEvicted(string place)
    {
        Assert.Null(LabelBeforeFirstFrame);
        Fresh();
        Do("go " + place);
        // The street has no address, the shop is no residence, the empty flat has no tenants and
        // home is the player's own, so each gives a null label.
        Assert.Null(QuickMenuHook.Entries().Single().readout());
    }
}
