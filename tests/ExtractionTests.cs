/*
 * Tests for extracting archotech parts from corpses, for the powered emanator's recreation effect
 * and for the Awesome thought. Each feature is gated by a mod setting that the test switches after
 * Game.Start. The corpses hold a pawn that is made but never spawned, so only the corpse is on the
 * map.
 */
using System.Linq;
using RimWorld;
using TrueArchotechnology;
using Verse;
using Xunit;

public class ExtractionTests
{
    /// <summary>
    /// Takes hediff names and part labels in pairs, so an odd count throws; the corpse lies at x 5.
    /// </summary>
    static Corpse CorpseWith(params string[] hediffsOnParts)
    {
        var dead = (Pawn)ThingMaker.MakeThing(Game.Def<ThingDef>("Human"));
        for (int i = 0; i < hediffsOnParts.Length; i += 2) Game.Add(dead, hediffsOnParts[i], hediffsOnParts[i + 1]);
        var corpse = (Corpse)Game.Spawn("Corpse_Human", 5);
        corpse.InnerPawn = dead;
        return corpse;
    }

    [Fact]
    public void CorpseExtractionDropsOneItemPerArchotechHediffAfterTheWait()
    {
        Game.Start();
        TrueArchotechnologyMod.settings.extractArchotechFromCorpses = true;
        var pawn = Game.Colonist();
        var corpse = CorpseWith("ArchotechArm", "left arm", "ArchotechEye", "left eye", "Cut", "right arm");

        // The colonist gets exactly one option for the corpse.
        var option = FloatMenuMakerMap.GetOptions(pawn, corpse).Single();
        Assert.Equal("Extract Archotech part(s)", option.Label);
        option.action();
        // After 299 ticks all three hediffs are still there; the extraction finishes on tick 300.
        Game.Ticks(299);
        Assert.Equal(3, corpse.InnerPawn.health.hediffSet.hediffs.Count);
        Game.Ticks(1);

        // There is one item per archotech hediff, each dropped within two cells of the corpse, and
        // the cut stays on the body.
        var items = Find.CurrentMap.things.Where(t => t.def.defName.StartsWith("Archotech")).ToList();
        Assert.Equal(new[] { "ArchotechArm", "ArchotechEye" }, items.Select(t => t.def.defName).OrderBy(n => n));
        Assert.All(items, t => Assert.True(t.Position.DistanceTo(corpse.Position) < 2));
        Assert.Equal(new[] { "Cut" }, corpse.InnerPawn.health.hediffSet.hediffs.Select(h => h.def.defName));
    }

    [Fact]
    public void CorpseOptionNeedsTheSettingAndAnArchotechHediff()
    {
        Game.Start();
        var settings = TrueArchotechnologyMod.settings;
        var pawn = Game.Colonist();
        settings.extractArchotechFromCorpses = true;
        // Each case lacks one condition: first the archotech hediff, then the setting.
        Assert.Empty(FloatMenuMakerMap.GetOptions(pawn, CorpseWith("Cut", "left arm")));
        settings.extractArchotechFromCorpses = false;
        Assert.Empty(FloatMenuMakerMap.GetOptions(pawn, CorpseWith("ArchotechArm", "left arm")));
    }

    [Fact]
    public void PoweredEmanatorRaisesRecreationWithinRadiusOnly()
    {
        Game.Start();
        var settings = TrueArchotechnologyMod.settings;
        settings.emanatorGivesRecreation = true;
        var emanator = (ThingWithComps)Game.Spawn("PsychicEmanator", 0);
        // The emanator sits at x 0, so the colonists are 10 and 16 cells away, and only the nearer
        // one is within its radius.
        var near = Game.Colonist(10);
        var far = Game.Colonist(16);

        Game.Ticks(250);
        // 250 ticks raise the near colonist's joy from the default 0.5 to 0.51, compared to four
        // places; the far one keeps 0.5.
        Assert.Equal(0.51f, near.needs.joy.CurLevel, 4);
        Assert.Equal(0.5f, far.needs.joy.CurLevel, 4);

        // First 250 ticks pass with power off, then 250 with the setting off, and neither raises
        // the level again.
        emanator.GetComp<CompPowerTrader>().PowerOn = false;
        Game.Ticks(250);
        emanator.GetComp<CompPowerTrader>().PowerOn = true;
        settings.emanatorGivesRecreation = false;
        Game.Ticks(250);
        Assert.Equal(0.51f, near.needs.joy.CurLevel, 4);
    }

    [Fact]
    public void AwesomeThoughtStageRisesWithPartsForTranshumanistsOnly()
    {
        Game.Start();
        var settings = TrueArchotechnologyMod.settings;
        settings.archotechPartsAreAwesome = true;
        var worker = Game.Def<ThoughtDef>("ArchotechAwesome").Worker;
        var pawn = Game.Colonist();
        Game.Add(pawn, "ArchotechArm", "left arm");
        // Without the Transhumanist trait, the thought stays inactive despite the part.
        Assert.False(worker.CurrentState(pawn).Active);

        pawn.story.traits.GainTrait(new Trait(Game.Def<TraitDef>("Transhumanist")));
        Assert.Equal((true, 0), (worker.CurrentState(pawn).Active, worker.CurrentState(pawn).StageIndex));
        // Game.Add puts any hediff on any part, so arm hediffs also land on eyes. With seven
        // archotech hediffs in all, the stage is 5.
        foreach (var part in new[] { "right arm", "left eye", "right eye" }) Game.Add(pawn, "ArchotechArm", part);
        foreach (var part in new[] { "left arm", "right arm", "left eye" }) Game.Add(pawn, "ArchotechEye", part);
        Assert.Equal(5, worker.CurrentState(pawn).StageIndex);

        settings.archotechPartsAreAwesome = false;
        // The thought turns off when the setting is off, and again once the pawn has no hediffs.
        Assert.False(worker.CurrentState(pawn).Active);
        settings.archotechPartsAreAwesome = true;
        pawn.health.hediffSet.hediffs.Clear();
        Assert.False(worker.CurrentState(pawn).Active);
    }
}
