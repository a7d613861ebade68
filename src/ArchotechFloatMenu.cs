/*
 * Adds a right-click option on corpses that orders the first selected pawn to run the job def
 * named ExtractArchotech, and defines that job's steps. The option appears only when corpse
 * extraction is enabled and the corpse's pawn has a hediff that IsArchotechHediff accepts. The job
 * reserves the corpse, walks to touch it, waits with a surgery effect and sound, then in one
 * instant step drops each matching hediff's removal item beside the corpse and removes that
 * hediff.
 */
using System.Collections.Generic;
using Verse;
using Verse.AI;
using RimWorld;
using UnityEngine;

namespace TrueArchotechnology
{
    public class FloatMenuOptionProvider_RemoveArchotech : FloatMenuOptionProvider
    {
        protected override bool Drafted => true;
        protected override bool Undrafted => true;
        protected override bool Multiselect => false;
        protected override bool RequiresManipulation => true;

        /// <summary>
        /// The whole provider is skipped while corpse extraction is disabled in the mod settings.
        /// </summary>
        protected override bool AppliesInt(FloatMenuContext context)
        {
            return TrueArchotechnologyMod.settings.extractArchotechFromCorpses;
        }

        protected override FloatMenuOption GetSingleOptionFor(Thing clickedThing, FloatMenuContext context)
        {
            if (!TrueArchotechnologyMod.settings.extractArchotechFromCorpses) return null;

            var corpse = clickedThing as Corpse;
            if (corpse == null || corpse.InnerPawn == null || corpse.InnerPawn.health == null) return null;

            // Check if there's any Archotech hediff
            bool hasArchotechHediff = corpse.InnerPawn.health.hediffSet.hediffs.Any(h => IsArchotechHediff(h));
            if (!hasArchotechHediff) return null;

            return FloatMenuUtility.DecoratePrioritizedTask(new FloatMenuOption(
                "Extract Archotech part(s)", 
                () =>
                {
                    Job job = JobMaker.MakeJob(DefDatabase<JobDef>.GetNamed("ExtractArchotech"), corpse);
                    context.FirstSelectedPawn.jobs.TryTakeOrderedJob(job, JobTag.Misc);
                }), 
                context.FirstSelectedPawn, 
                new LocalTargetInfo(corpse)
            );
        }

        /// <summary>
        /// Matches a hediff that leaves an item when removed, if that item's tech level is
        /// Archotech or the def name or label contains "archotech" in any letter case; a hediff
        /// that spawns nothing never matches, whatever its name.
        /// </summary>
        public static bool IsArchotechHediff(Hediff hediff)
        {
            if (hediff.def.spawnThingOnRemoved == null) return false;
            
            bool isArchotechTech = hediff.def.spawnThingOnRemoved.techLevel == TechLevel.Archotech;
            bool hasArchotechName = hediff.def.defName.ToLower().Contains("archotech") || (hediff.def.label != null && hediff.def.label.ToLower().Contains("archotech"));
            
            return isArchotechTech || hasArchotechName;
        }
    }

    public class JobDriver_ExtractArchotech : JobDriver
    {
        private const TargetIndex CorpseInd = TargetIndex.A;
        public const int RemoveTicks = 300;

        protected Corpse Corpse => (Corpse)job.GetTarget(CorpseInd).Thing;

        public override bool TryMakePreToilReservations(bool errorOnFailed)
        {
            return pawn.Reserve(Corpse, job, 1, -1, null, errorOnFailed);
        }

        public override string GetReport()
        {
            return "Extracting Archotech parts.";
        }

        protected override IEnumerable<Toil> MakeNewToils()
        {
            // Ends the job if the corpse is destroyed or gone at any point, so the final step
            // always has a corpse to read.
            this.FailOnDestroyedOrNull(CorpseInd);
            yield return Toils_Goto.GotoThing(CorpseInd, PathEndMode.Touch);
            
            // Waits RemoveTicks (300 ticks) with a progress bar over the corpse; handlingFacing
            // below keeps the pawn facing it meanwhile.
            Toil removeToil = Toils_General.Wait(RemoveTicks, CorpseInd).WithProgressBarToilDelay(CorpseInd);
            removeToil = removeToil.WithEffect(() => RimWorld.EffecterDefOf.Surgery, CorpseInd).PlaySustainerOrSound(SoundDefOf.Recipe_Surgery);
            removeToil.handlingFacing = true;
            yield return removeToil;
            
            Toil finish = ToilMaker.MakeToil("FinishExtraction");
            finish.initAction = () =>
            {
                Pawn target = Corpse.InnerPawn;
                List<Hediff> hediffs = target.health.hediffSet.hediffs;
                // Walks backwards because RemoveHediff takes entries out of this same list; a
                // forward loop would skip the entry after each removal.
                for (int i = hediffs.Count - 1; i >= 0; i--)
                {
                    Hediff hediff = hediffs[i];
                    if (FloatMenuOptionProvider_RemoveArchotech.IsArchotechHediff(hediff))
                    {
                        // The item is placed near the corpse's cell before its hediff is removed,
                        // giving one item per matching hediff.
                        Thing thing = ThingMaker.MakeThing(hediff.def.spawnThingOnRemoved);
                        GenPlace.TryPlaceThing(thing, Corpse.Position, base.Map, ThingPlaceMode.Near);
                        target.health.RemoveHediff(hediff);
                    }
                }
            };
            finish.defaultCompleteMode = ToilCompleteMode.Instant;
            yield return finish;
        }
    }
}
