// The test run's one game: the example host loads the plug-in once, as the loader does.
using System.IO;
using System.Linq;
using Example;
using TenantEviction;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Game
{
    public static readonly string Dir = Path.Combine(Path.GetTempPath(), "tenant-eviction-" + System.Guid.NewGuid());
    public static readonly string Cfg = Path.Combine(Dir, "BepInEx", "config", "alnotra.tenanteviction.cfg");
    public static readonly string Store = Path.Combine(Dir, "BepInEx", "tenant-eviction-store.txt");
    public static readonly string Mode = Path.Combine(Dir, "BepInEx", "tenant-eviction-mode.txt");
    public static readonly Host Host;
    public static readonly bool RemovePersonalItemsAtLoad;
    public static readonly string LabelBeforeFirstFrame;
    private static StringWriter output = new StringWriter();

    static Game()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Cfg));
        File.WriteAllText(Cfg, "[Eviction]\nRemovePersonalItems = false\n");
        Host = new Host(Dir);
        RemovePersonalItemsAtLoad = TenantEvictionPlugin.RemovePersonalItems.Value;
        LabelBeforeFirstFrame = QuickMenuHook.Entries().Single().readout();
        Host.Frame(0f);
    }

    public static string Output => output.ToString();

    // A new game at clock 0 on a city generated afresh: no store, no mode file, the config's defaults.
    public static City Fresh(string mode = null)
    {
        File.Delete(Store);
        if (mode == null) File.Delete(Mode); else File.WriteAllText(Mode, mode);
        TenantEvictionPlugin.RemovePersonalItems.Value = TenantEvictionPlugin.KeepFurniture.Value = true;
        Host.Bought.Clear();
        System.Console.SetOut(output = new StringWriter());
        Host.Do("load 0");
        return Host.City;
    }

    public static void Do(params string[] lines)
    {
        foreach (string line in lines) Host.Do(line);
    }

    // The names of the items lying at the address.
    public static string[] Lying(City city, string address) => city.LyingAt(city.Find(address)).Select(it => it.name).ToArray();
}
