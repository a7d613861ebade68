// Stand-in for the game: jobs, their drivers and toils, run tick by tick by the pawn's job tracker.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Verse
{
    public struct LocalTargetInfo
    {
        public Thing Thing;

        public LocalTargetInfo(Thing thing) => Thing = thing;

        public static implicit operator LocalTargetInfo(Thing thing) => new LocalTargetInfo(thing);
    }
}

namespace Verse.AI
{
    public enum TargetIndex { None, A }
    public enum PathEndMode { Touch }
    public enum JobTag { Misc }
    public enum ToilCompleteMode { Instant, Delay }

    public class Job
    {
        public JobDef def;
        public LocalTargetInfo targetA;

        /// <summary>
        /// Every index gives targetA in this stub; RimWorld's Job returns targetA, targetB or
        /// targetC by index.
        /// </summary>
        public LocalTargetInfo GetTarget(TargetIndex ind) => targetA;
    }

    public static class JobMaker
    {
        public static Job MakeJob(JobDef def, LocalTargetInfo targetA) => new Job { def = def, targetA = targetA };
    }

    public class Toil
    {
        public Pawn actor;
        public Action initAction;
        public ToilCompleteMode defaultCompleteMode = ToilCompleteMode.Instant;
        public int defaultDuration;
        public bool handlingFacing;
    }

    public static class ToilMaker
    {
        public static Toil MakeToil(string debugName) => new Toil();
    }

    public static class Toils_Goto
    {
        public static Toil GotoThing(TargetIndex ind, PathEndMode peMode)
        {
            Toil toil = ToilMaker.MakeToil("GotoThing");
            // The actor is put on the target's cell at once when the toil starts, so this instant
            // toil ends in the same call; in RimWorld the pawn walks a path over many ticks.
            toil.initAction = () => toil.actor.Position = toil.actor.jobs.curJob.GetTarget(ind).Thing.Position;
            return toil;
        }
    }

    public static class Toils_General
    {
        public static Toil Wait(int ticks, TargetIndex face = TargetIndex.None)
        {
            Toil toil = ToilMaker.MakeToil("Wait");
            toil.defaultCompleteMode = ToilCompleteMode.Delay;
            toil.defaultDuration = ticks;
            return toil;
        }
    }

    /// <summary>Progress bars, effects and sounds are drawn and played by the game only; here they leave the toil as it is.</summary>
    public static class ToilEffects
    {
        public static Toil WithProgressBarToilDelay(this Toil toil, TargetIndex ind) => toil;

        public static Toil WithEffect(this Toil toil, Func<EffecterDef> effecterDefGetter, TargetIndex ind) => toil;

        public static Toil PlaySustainerOrSound(this Toil toil, SoundDef soundDef) => toil;
    }

    public interface IJobEndable
    {
        void AddFailCondition(Func<bool> condition);
    }

    public static class ToilFailConditions
    {
        public static T FailOnDestroyedOrNull<T>(this T f, TargetIndex ind) where T : IJobEndable
        {
            Pawn actor = (f as JobDriver).pawn;
            f.AddFailCondition(() => actor.jobs.curJob.GetTarget(ind).Thing?.Destroyed != false);
            return f;
        }
    }

    public static class ReservationUtility
    {
        public static bool Reserve(this Pawn p, LocalTargetInfo target, Job job, int maxPawns = 1, int stackCount = -1, ReservationLayerDef layer = null, bool errorOnFailed = true)
        {
            // maxPawns, stackCount and layer are ignored, so a thing has at most one claimant;
            // RimWorld's reservation manager can share a reservation among up to maxPawns pawns.
            if (p.Map.reservations.TryGetValue(target.Thing, out Pawn claimant) && claimant != p)
            {
                if (errorOnFailed) Log.Error(p.Label + " could not reserve " + target.Thing.Label);
                return false;
            }
            p.Map.reservations[target.Thing] = p;
            return true;
        }
    }

    public abstract class JobDriver : IJobEndable
    {
        public Pawn pawn;
        public Job job;
        private readonly List<Func<bool>> failConditions = new List<Func<bool>>();
        private List<Toil> toils;
        private int curToilIndex = -1;
        private int ticksLeftThisToil;

        public Map Map => pawn.Map;

        public abstract bool TryMakePreToilReservations(bool errorOnFailed);

        protected abstract IEnumerable<Toil> MakeNewToils();

        /// <summary>
        /// The report string comes back as written; RimWorld's driver replaces target placeholders
        /// in it with the targets' labels.
        /// </summary>
        public virtual string GetReport() => job.def.reportString;

        public void AddFailCondition(Func<bool> condition) => failConditions.Add(condition);

        internal void Start()
        {
            toils = MakeNewToils().ToList();
            foreach (Toil toil in toils) toil.actor = pawn;
            ReadyForNextToil();
        }

        private void ReadyForNextToil()
        {
            while (++curToilIndex < toils.Count)
            {
                Toil toil = toils[curToilIndex];
                toil.initAction?.Invoke();
                if (toil.defaultCompleteMode == ToilCompleteMode.Delay)
                {
                    ticksLeftThisToil = toil.defaultDuration;
                    return;
                }
            }
            pawn.jobs.EndCurrentJob();
        }

        internal void DriverTick()
        {
            if (failConditions.Any(c => c()))
            {
                pawn.jobs.EndCurrentJob();
            }
            else if (--ticksLeftThisToil <= 0)
            {
                ReadyForNextToil();
            }
        }
    }

    public class Pawn_JobTracker
    {
        private readonly Pawn pawn;
        public Job curJob;
        public JobDriver curDriver;

        public Pawn_JobTracker(Pawn pawn) => this.pawn = pawn;

        public bool TryTakeOrderedJob(Job job, JobTag? tag = JobTag.Misc)
        {
            EndCurrentJob();
            var driver = (JobDriver)Activator.CreateInstance(job.def.driverClass);
            driver.pawn = pawn;
            driver.job = job;
            curJob = job;
            curDriver = driver;
            if (!driver.TryMakePreToilReservations(true))
            {
                EndCurrentJob();
                return false;
            }
            driver.Start();
            return true;
        }

        internal void EndCurrentJob()
        {
            curJob = null;
            curDriver = null;
            foreach (Thing t in pawn.Map.reservations.Where(r => r.Value == pawn).Select(r => r.Key).ToList())
            {
                pawn.Map.reservations.Remove(t);
            }
        }

        internal void JobTrackerTick() => curDriver?.DriverTick();
    }
}
