using System.Collections.Generic;
using System.IO;
using System.Linq;
using RimWorld;
using TrueArchotechnology;
using Verse;
using Verse.AI;
using Xunit;

public class ArchotechTests
{
    [Fact]
    public void StartPatchesArchotechItemsRecipesAndRemoveBodyPart()
    {
        Game.Start();
        var arm = Game.Def<ThingDef>("ArchotechArm");

        Assert.Contains(arm.comps, c => c.compClass == typeof(CompUsable_Archotech) && ((CompProperties_Usable)c).useLabel == "Self-install archotech arm");
        Assert.Contains(arm.comps, c => c.compClass == typeof(CompUseEffect_InstallArchotech));
        // Exactly these two hediffs are expected in the patched list, compared after sorting by
        // name so their order does not matter.
        Assert.Equal(new[] { "ArchotechArm", "ArchotechEye" }, ArchotechAutoPatcher.PatchedArchotechHediffs.Select(h => h.defName).OrderBy(n => n));
        var eyeRemoval = Game.Def<RecipeDef>("RemoveArchotechEye");
        // The eye's own removal recipe is expected to need no anesthetic and to carry a success
        // factor of 99999.
        Assert.Equal((false, 99999f), (eyeRemoval.anesthetize, eyeRemoval.surgerySuccessChanceFactor));
        // No generated RemoveArchotech_ recipe is expected for the eye, which has
        // RemoveArchotechEye. The arm's generated one must be among the human's recipes.
        Assert.Null(DefDatabase<RecipeDef>.GetNamedSilentFail("RemoveArchotech_ArchotechEye"));
        Assert.Contains(Game.Def<RecipeDef>("RemoveArchotech_ArchotechArm"), Game.Def<ThingDef>("Human").AllRecipes);
        Assert.Equal(typeof(Recipe_RemoveBodyPart_ArchotechAware), Game.Def<RecipeDef>("RemoveBodyPart").workerClass);
        // With settings at their defaults, the archotech eye does not count as an added part.
        Assert.False(Game.Def<HediffDef>("ArchotechEye").countsAsAddedPartOrImplant);
    }

    [Fact]
    public void SelfInstallOnTheChosenPartUsesUpOneItem()
    {
        // Another mod's implant whose earlier-listed recipe takes it as an ingredient but adds no hediff.
        string otherMod = Game.NewFolder();
        Directory.CreateDirectory(Path.Combine(otherMod, "Defs"));
        File.WriteAllText(Path.Combine(otherMod, "Defs", "Claw.xml"), @"<Defs>
  <ThingDef><defName>ArchotechClaw</defName><label>archotech claw</label><category>Item</category><techLevel>Archotech</techLevel><isTechHediff>true</isTechHediff></ThingDef>
  <HediffDef><defName>ArchotechClaw</defName><label>archotech claw</label><hediffClass>Hediff_AddedPart</hediffClass></HediffDef>
  <RecipeDef><defName>SmeltArchotechClaw</defName><label>smelt</label><ingredients><li><filter><thingDefs><li>ArchotechClaw</li></thingDefs></filter></li></ingredients></RecipeDef>
  <RecipeDef><defName>InstallArchotechClaw</defName><label>install</label><addsHediff>ArchotechClaw</addsHediff><appliedOnFixedBodyParts><li>Arm</li></appliedOnFixedBodyParts>
    <ingredients><li><filter><thingDefs><li>ArchotechClaw</li></thingDefs></filter></li></ingredients></RecipeDef>
</Defs>");
        // The extra folder loads after Core and this mod, so its claw defs go through the same
        // patching at start.
        Game.Start(null, otherMod);
        var pawn = Game.Colonist();
        // It is spawned at x 3 and then made a stack of two, so using one must leave one behind on
        // the map.
        var stack = Game.Spawn("ArchotechArm", 3);
        stack.stackCount = 2;

        var options = FloatMenuMakerMap.GetOptions(pawn, stack);
        // There is one option per arm that can take the part, labelled with that part.
        Assert.Equal(new[] { "Self-install archotech arm (left arm)", "Self-install archotech arm (right arm)" }, options.Select(o => o.Label));
        options[1].action();
        // 300 ticks are enough for the ordered use job to finish.
        Game.Ticks(300);

        Assert.Equal(new[] { "right arm" }, pawn.health.hediffSet.hediffs.Where(h => h.def.defName == "ArchotechArm").Select(h => h.Part.Label));
        Assert.Equal((1, true), (stack.stackCount, stack.Spawned));
        Assert.Contains("human has successfully interfaced with the archotech arm in their right arm.", Messages.Received);

        // The assert below expects the claw on the left arm, so the install recipe that adds the
        // hediff must be the one used, not the smelting recipe listed first.
        FloatMenuMakerMap.GetOptions(pawn, Game.Spawn("ArchotechClaw", 4))[0].action();
        Game.Ticks(300);
        Assert.Equal("left arm", pawn.health.hediffSet.hediffs.Single(h => h.def.defName == "ArchotechClaw").Part.Label);
    }

    [Fact]
    public void SelfInstallWithoutChoiceTakesMissingPartFirstAndMenuSaysWhenAllAreTaken()
    {
        Game.Start();
        var pawn = Game.Colonist();
        Game.Add(pawn, "ArchotechEye", "left eye");
        Game.Add(pawn, "ArchotechEye", "right eye");
        // With both eyes taken, a single option remains, and it only says why nothing can be
        // installed.
        Assert.Equal(new[] { "Cannot install archotech eye: Already installed on all valid parts" },
            FloatMenuMakerMap.GetOptions(pawn, Game.Spawn("ArchotechEye", 2)).Select(o => o.Label));

        // The left arm is cut and the right arm is missing. A job with no chosen part must pick
        // the missing right arm and restore it.
        Game.Add(pawn, "Cut", "left arm");
        Game.Add(pawn, "MissingBodyPart", "right arm");
        var item = Game.Spawn("ArchotechArm", 2);
        // The job is ordered directly rather than through the menu, so no part is chosen in
        // advance.
        pawn.jobs.TryTakeOrderedJob(JobMaker.MakeJob(Game.Def<JobDef>("UseItem"), item));
        Game.Ticks(300);

        Assert.Equal("right arm", pawn.health.hediffSet.hediffs.Single(h => h.def.defName == "ArchotechArm").Part.Label);
        Assert.False(pawn.health.hediffSet.PartIsMissing(Game.Part(pawn, "right arm")));
        // The single item was used up, so the thing is destroyed.
        Assert.True(item.Destroyed);
    }

    [Fact]
    public void RemovalSurgeryDropsTheItemAndLeavesThePartMissing()
    {
        Game.Start();
        // The colonist stands at x 4, which is where the removed arm must be dropped.
        var pawn = Game.Colonist(4);
        var leftArm = Game.Part(pawn, "left arm");
        Game.Add(pawn, "ArchotechArm", "left arm");
        var recipe = Game.Def<RecipeDef>("RemoveArchotech_ArchotechArm");

        Assert.Equal(new[] { leftArm }, recipe.Worker.GetPartsToApplyOn(pawn, recipe));
        Assert.Equal("Remove archotech arm", recipe.Worker.GetLabelWhenUsedOn(pawn, leftArm));
        // No doer, ingredients or bill are passed; removal is expected to work without them.
        recipe.Worker.ApplyOnPawn(pawn, leftArm, null, new List<Thing>(), null);

        Assert.Contains(Find.CurrentMap.things, t => t.def.defName == "ArchotechArm" && t.Position.x == 4);
        Assert.DoesNotContain(pawn.health.hediffSet.hediffs, h => h.def.defName == "ArchotechArm");
        Assert.True(pawn.health.hediffSet.PartIsMissing(leftArm));
    }

    [Fact]
    public void RemoveBodyPartSkipsPartsWithArchotech()
    {
        Game.Start();
        var pawn = Game.Colonist();
        Game.Add(pawn, "ArchotechArm", "left arm");
        var recipe = Game.Def<RecipeDef>("RemoveBodyPart");

        var parts = recipe.Worker.GetPartsToApplyOn(pawn, recipe).ToList();
        Assert.DoesNotContain(Game.Part(pawn, "left arm"), parts);
        Assert.Contains(Game.Part(pawn, "right arm"), parts);
    }

    /// <summary>
    /// Adds a cut of the given severity to the named part and reports what is left of it. That is
    /// the severity after any change made while adding, or 0 when the cut is not in the hediff list
    /// afterward.
    /// </summary>
    static float Injure(Pawn pawn, string part, float severity)
    {
        var injury = HediffMaker.MakeHediff(Game.Def<HediffDef>("Cut"), pawn);
        injury.Severity = severity;
        pawn.health.AddHediff(injury, Game.Part(pawn, part));
        return pawn.health.hediffSet.hediffs.Contains(injury) ? injury.Severity : 0f;
    }

    [Fact]
    public void DamageToArchotechPartsIsRefusedScaledAndCapped()
    {
        Game.Start();
        var settings = TrueArchotechnologyMod.settings;
        var pawn = Game.Colonist();
        Game.Add(pawn, "ArchotechArm", "left arm");
        Game.Add(pawn, "ArchotechEye", "left eye");
        // With default settings, a 4 on the archotech eye comes out as 2.
        Assert.Equal(2f, Injure(pawn, "left eye", 4f));
        settings.archotechDamageReduction = 25f;

        // Losing the archotech arm is refused, because parts are indestructible by default.
        Game.Add(pawn, "MissingBodyPart", "left arm");
        Assert.False(pawn.health.hediffSet.PartIsMissing(Game.Part(pawn, "left arm")));
        // A 25% reduction turns 10 into 7.5.
        Assert.Equal(7.5f, Injure(pawn, "left arm", 10f));
        // Scaled by 25% alone, 40 would be 30, so the lower 21.5 shows a cap on what the part may
        // take. With the arm then at that limit, the next 4 comes out as 0.
        Assert.Equal(21.5f, Injure(pawn, "left arm", 40f));
        Assert.Equal(0f, Injure(pawn, "left arm", 4f));
        // The right arm has no archotech part, so 40 passes through unchanged.
        Assert.Equal(40f, Injure(pawn, "right arm", 40f));

        settings.archotechDamageReduction = 100f;
        // At 100% reduction, nothing reaches the eye.
        Assert.Equal(0f, Injure(pawn, "left eye", 1f));
        // Once indestructibility is off, a missing-part hediff on the archotech eye is kept.
        settings.indestructibleArchotech = false;
        Game.Add(pawn, "MissingBodyPart", "left eye");
        Assert.True(pawn.health.hediffSet.PartIsMissing(Game.Part(pawn, "left eye")));
    }
}
