using System.IO;
using System.Linq;
using TrueArchotechnology;
using Verse;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Starts the stand-in game with Core and this mod folder, as the game loads mods.</summary>
static class Game
{
    static readonly string Root = FindRoot(Directory.GetCurrentDirectory());

    static string FindRoot(string dir) => File.Exists(Path.Combine(dir, "About", "About.xml")) ? dir : FindRoot(Path.GetDirectoryName(dir));

    public static TrueArchotechnologyMod Start(string configFolder = null, params string[] otherMods)
    {
        GenFilePaths.ConfigFolderPath = configFolder ?? NewFolder();
        PlayDataLoader.LoadAllPlayData(new[] { Path.Combine(Root, "stubs", "Core"), Root }.Concat(otherMods).ToArray());
        return LoadedModManager.ModHandles.OfType<TrueArchotechnologyMod>().Single();
    }

    /// <summary>
    /// Gives a new random path under the temp folder without creating it, so a test that writes
    /// there creates it itself.
    /// </summary>
    public static string NewFolder() => Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

    public static T Def<T>(string defName) where T : Def => DefDatabase<T>.GetNamed(defName);

    public static Pawn Colonist(int x = 0) => (Pawn)Spawn("Human", x);

    public static Thing Spawn(string defName, int x) => GenSpawn.Spawn(Def<ThingDef>(defName), new IntVec3(x, 0, 0), Find.CurrentMap);

    public static BodyPartRecord Part(Pawn pawn, string label) => pawn.RaceProps.body.AllParts.First(p => p.Label == label);

    public static Hediff Add(Pawn pawn, string hediff, string part) => pawn.health.AddHediff(Def<HediffDef>(hediff), Part(pawn, part));

    public static void Ticks(int count)
    {
        for (int i = 0; i < count; i++) Find.TickManager.DoSingleTick();
    }
}
