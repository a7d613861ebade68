/*
 * Tests for what the mod does at start and when its settings are drawn or saved. They cover its
 * Harmony prefixes, its edits to the lance and hediff defs, the rows of the settings window, and
 * reading the settings file back. Lance defs are changed in place, so a verb or comp props object
 * fetched earlier already shows new values after WriteSettings.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using RimWorld;
using TrueArchotechnology;
using Verse;
using Xunit;

public class StartTests
{
    /// <summary>
    /// True when the method has a prefix owned by this mod's Harmony id.
    /// </summary>
    static bool PatchedByMod(Type type, string method) => Harmony.GetAllPatchedMethods()
        .Any(m => m.DeclaringType == type && m.Name == method && Harmony.GetPatchInfo(m).Prefixes.Any(p => p.owner == "com.truearchotechnology.patch"));

    [Fact]
    public void StartConstructsModPatchesAndRunsStaticConstructorsAfterDefs()
    {
        Game.Start();

        Assert.NotNull(TrueArchotechnologyMod.settings);
        Assert.True(PatchedByMod(typeof(GenDraw), "DrawRadiusRing"));
        Assert.True(PatchedByMod(typeof(Pawn_HealthTracker), "AddHediff"));
        Assert.Equal(999.9f, Game.Def<ThingDef>("Apparel_PsychicShockLance").Verbs[0].range);
        Assert.Contains(Game.Def<HediffDef>("ArchotechArm"), ArchotechAutoPatcher.PatchedArchotechHediffs);
        // Start must log no error.
        Assert.DoesNotContain(Log.Received, line => line.StartsWith("ERROR"));
    }

    [Fact]
    public void SettingsWindowDrawsRowsAndAwesomeClickRewritesHediffDefs()
    {
        var mod = Game.Start();
        // These values are set before drawing, so they decide the value and charge rows checked
        // below.
        TrueArchotechnologyMod.settings.shockLanceValueStep = 150;
        TrueArchotechnologyMod.settings.insanityLanceCharges = 11;
        Assert.False(Game.Def<HediffDef>("ArchotechArm").countsAsAddedPartOrImplant);

        // The Awesome row is drawn unchecked, and the queued click turns it on, which must mark
        // the arm and eye hediffs as added parts.
        Listing_Standard.QueuedClicks.Add("Archotech Parts Are Awesome");
        mod.DoSettingsWindowContents(new UnityEngine.Rect(0f, 0f, 600f, 800f));

        Assert.Equal("True Archotechnology", mod.SettingsCategory());
        Assert.Contains("[ ] Archotech Parts Are Awesome", Listing_Standard.Rows);
        // A step of 150 is shown as $6,000, and 11 insanity charges read as Infinite.
        Assert.Contains("Shock Lance Value: $6,000", Listing_Standard.Rows);
        Assert.Contains("Insanity Lance Value: Use Default", Listing_Standard.Rows);
        Assert.Contains("Insanity Lance Charges: Infinite", Listing_Standard.Rows);
        Assert.True(Game.Def<HediffDef>("ArchotechArm").countsAsAddedPartOrImplant);
        Assert.True(Game.Def<HediffDef>("ArchotechEye").countsAsAddedPartOrImplant);
    }

    [Fact]
    public void SettingsAreWrittenAndReadBackOnTheNextStart()
    {
        string config = Game.NewFolder();
        var mod = Game.Start(config);
        // Queued values act as user input while drawing: the slider gets 150 and each click flips
        // its checkbox.
        Listing_Standard.QueuedSliders["Shock Lance Value"] = 150f;
        Listing_Standard.QueuedClicks.Add("Extract Archotech from Corpses");
        Listing_Standard.QueuedClicks.Add("Indestructible Archotech Parts");
        mod.DoSettingsWindowContents(new UnityEngine.Rect());
        mod.WriteSettings();

        // Writing applies the value to the def at once.
        Assert.Equal(6000f, Game.Def<ThingDef>("Apparel_PsychicShockLance").statBases[0].value);
        string file = Directory.GetFiles(config).Single();
        // Dropping the saved extract flag from the file checks that an absent field comes back as
        // its default, false, on the next start.
        File.WriteAllText(file, File.ReadAllText(file).Replace("<extractArchotechFromCorpses>True</extractArchotechFromCorpses>", ""));

        // The same folder is used, so the written file is read back.
        Game.Start(config);
        var settings = TrueArchotechnologyMod.settings;
        Assert.Equal(150, settings.shockLanceValueStep);
        Assert.False(settings.indestructibleArchotech);
        Assert.False(settings.extractArchotechFromCorpses);
        // The saved value is applied to the def again at start.
        Assert.Equal(6000f, Game.Def<ThingDef>("Apparel_PsychicShockLance").statBases[0].value);
    }

    [Fact]
    public void LanceSettingsApplyAtStartAndOnEveryWrite()
    {
        var mod = Game.Start();
        var settings = TrueArchotechnologyMod.settings;
        ThingDef shock = Game.Def<ThingDef>("Apparel_PsychicShockLance"), insanity = Game.Def<ThingDef>("Apparel_PsychicInsanityLance");
        var verb = shock.Verbs[0];
        var charges = shock.GetCompProperties<CompProperties_ApparelReloadable>();
        // The defaults apply at start: 999.9 range, no line of sight, no warmup, one charge, and
        // the lance destroyed when empty.
        Assert.Equal((999.9f, false, 0f), (verb.range, verb.requireLineOfSight, verb.warmupTime));
        Assert.Equal(0f, insanity.Verbs[0].warmupTime);
        Assert.Equal((1, true), (charges.maxCharges, charges.destroyOnEmpty));

        // With old behaviour off, the range is 24.9 with line of sight and warmups. Step 280 gives
        // 100000, and 11 charges become 99999 that never run out. 0 insanity charges leave that
        // lance at 1.
        settings.lancesOldFunctionality = false;
        settings.shockLanceValueStep = 280;
        settings.shockLanceCharges = 11;
        settings.insanityLanceCharges = 0;
        mod.WriteSettings();
        Assert.Equal((24.9f, true, 0.5f), (verb.range, verb.requireLineOfSight, verb.warmupTime));
        Assert.Equal(1f, insanity.Verbs[0].warmupTime);
        Assert.Equal(100000f, shock.statBases[0].value);
        Assert.Equal(1800f, insanity.statBases[0].value);
        Assert.Equal((99999, false), (charges.maxCharges, charges.destroyOnEmpty));
        Assert.Equal(1, insanity.GetCompProperties<CompProperties_ApparelReloadable>().maxCharges);

        // 4 charges are kept as given, the lance is destroyed when empty again, and step 0 gives
        // 1200.
        settings.shockLanceCharges = 4;
        settings.shockLanceValueStep = 0;
        mod.WriteSettings();
        Assert.Equal((4, true), (charges.maxCharges, charges.destroyOnEmpty));
        Assert.Equal(1200f, shock.statBases[0].value);
    }

    [Fact]
    public void RadiusRingWiderThanTheRadialPatternIsSkipped()
    {
        Game.Start();
        Assert.Throws<InvalidOperationException>(() => GenRadial.RadialCellsAround(new IntVec3(), 999.9f));

        GenDraw.DrawRadiusRing(new IntVec3(), 999.9f, new UnityEngine.Color());
        Assert.Empty(GenDraw.RingCells);
        GenDraw.DrawRadiusRing(new IntVec3(), 5f, new UnityEngine.Color());
        Assert.Equal(81, GenDraw.RingCells.Count);
    }
}
