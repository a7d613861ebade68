// Stand-in for the game: things, pawns, their health, one map and the tick loop. Nothing is
// rendered and pawns do not path; a pawn that goes somewhere is there at once.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RimWorld;
using Verse.AI;

namespace Verse
{
    public enum DestroyMode { Vanish }
    public enum ThingPlaceMode { Direct, Near }

    public class Thing
    {
        public ThingDef def;
        public int thingIDNumber;
        public int stackCount = 1;

        public IntVec3 Position { get; set; }
        public Map Map { get; private set; }
        public bool Spawned => Map != null;
        public bool Destroyed { get; private set; }
        public virtual string Label => def.label;

        public virtual void PostMake() { }

        public virtual void Tick() { }

        internal void SpawnAt(IntVec3 cell, Map map)
        {
            Position = cell;
            Map = map;
            map.things.Add(this);
        }

        private void DeSpawn()
        {
            Map?.things.Remove(this);
            Map = null;
        }

        public void Destroy(DestroyMode mode = DestroyMode.Vanish)
        {
            DeSpawn();
            Destroyed = true;
        }

        public Thing SplitOff(int count)
        {
            if (count >= stackCount)
            {
                DeSpawn();
                return this;
            }
            stackCount -= count;
            Thing piece = ThingMaker.MakeThing(def);
            piece.stackCount = count;
            return piece;
        }
    }

    public class ThingWithComps : Thing
    {
        public readonly List<ThingComp> comps = new List<ThingComp>();

        public T GetComp<T>() where T : ThingComp => comps.OfType<T>().FirstOrDefault();

        public override void PostMake()
        {
            foreach (CompProperties props in def.comps)
            {
                var comp = (ThingComp)Activator.CreateInstance(props.compClass);
                comp.parent = this;
                comp.props = props;
                comps.Add(comp);
            }
        }

        public override void Tick()
        {
            foreach (ThingComp comp in comps.ToList()) comp.CompTick();
        }
    }

    public class ThingComp
    {
        public ThingWithComps parent;
        public CompProperties props;

        public virtual void CompTick() { }

        public virtual IEnumerable<FloatMenuOption> CompFloatMenuOptions(Pawn selPawn) => Enumerable.Empty<FloatMenuOption>();
    }

    public class Pawn : ThingWithComps
    {
        public Pawn_HealthTracker health;
        public Pawn_JobTracker jobs;
        public Pawn_NeedsTracker needs;
        public Pawn_StoryTracker story;

        public RaceProperties RaceProps => def.race;
        public string NameShortColored => Label;

        public override void PostMake()
        {
            base.PostMake();
            health = new Pawn_HealthTracker(this);
            jobs = new Pawn_JobTracker(this);
            needs = new Pawn_NeedsTracker();
            story = new Pawn_StoryTracker();
        }

        public override void Tick()
        {
            base.Tick();
            jobs.JobTrackerTick();
        }
    }

    public class Corpse : ThingWithComps
    {
        public Pawn InnerPawn;
    }

    public static class ThingMaker
    {
        private static int nextID;

        /// <summary>
        /// The stuff argument is ignored here, while the game's ThingMaker sets it as the new
        /// thing's material.
        /// </summary>
        public static Thing MakeThing(ThingDef def, ThingDef stuff = null)
        {
            var thing = (Thing)Activator.CreateInstance(def.thingClass);
            thing.def = def;
            thing.thingIDNumber = ++nextID;
            thing.PostMake();
            return thing;
        }
    }

    public static class GenSpawn
    {
        public static Thing Spawn(ThingDef def, IntVec3 loc, Map map) => Spawn(ThingMaker.MakeThing(def), loc, map);

        public static Thing Spawn(Thing thing, IntVec3 loc, Map map)
        {
            thing.SpawnAt(loc, map);
            return thing;
        }
    }

    public static class GenPlace
    {
        /// <summary>Places the thing on the given cell; nothing here blocks a cell.</summary>
        public static bool TryPlaceThing(Thing thing, IntVec3 center, Map map, ThingPlaceMode mode)
        {
            GenSpawn.Spawn(thing, center, map);
            return true;
        }
    }

    public static class Gen
    {
        /// <summary>
        /// Adds the raw ID to the tick count, where the game adds a hash of the ID, so a thing
        /// fires on other ticks than in the game. With ID 3 and interval 250 it fires at 247, 497
        /// and so on.
        /// </summary>
        public static bool IsHashIntervalTick(this Thing t, int interval) => (Find.TickManager.TicksGame + t.thingIDNumber) % interval == 0;
    }

    public static class GenCollection
    {
        public static bool Any<T>(this List<T> list, Predicate<T> predicate) => list.FindIndex(predicate) >= 0;
    }

    public class Map
    {
        public readonly List<Thing> things = new List<Thing>();
        public readonly Dictionary<Thing, Pawn> reservations = new Dictionary<Thing, Pawn>();
        public readonly MapPawns mapPawns;

        public Map() => mapPawns = new MapPawns(this);
    }

    public class MapPawns
    {
        private readonly Map map;

        public MapPawns(Map map) => this.map = map;

        /// <summary>Every pawn on the map counts as a free colonist here.</summary>
        public List<Pawn> FreeColonistsSpawned => map.things.OfType<Pawn>().ToList();
    }

    public class TickManager
    {
        public int TicksGame { get; private set; }

        public void DoSingleTick()
        {
            TicksGame++;
            foreach (Thing t in Find.CurrentMap.things.ToList())
            {
                // Only Normal tickers tick, once per call. The game also runs Rare and Long
                // tickers on longer intervals, which never happens here.
                if (t.Spawned && t.def.tickerType == TickerType.Normal) t.Tick();
            }
        }
    }

    public static class Find
    {
        public static Map CurrentMap;
        public static TickManager TickManager;
    }

    public static class Messages
    {
        public static readonly List<string> Received = new List<string>();

        /// <summary>
        /// Keeps the text in Received and prints it rather than showing it on screen; the look
        /// target is ignored.
        /// </summary>
        public static void Message(string text, Thing lookTarget, MessageTypeDef def)
        {
            Received.Add(text);
            Console.WriteLine(def.defName + ": " + text);
        }
    }

    public struct DamageInfo { }

    public class DamageWorker
    {
        public class DamageResult { }
    }

    public class Hediff
    {
        public HediffDef def;
        public Pawn pawn;
        private float severityInt;

        public BodyPartRecord Part { get; set; }

        public virtual float Severity
        {
            get => severityInt;
            set => severityInt = value;
        }
    }

    public class Hediff_Injury : Hediff { }

    public class Hediff_MissingPart : Hediff { }

    public class Hediff_AddedPart : Hediff { }

    public static class HediffMaker
    {
        public static Hediff MakeHediff(HediffDef def, Pawn pawn, BodyPartRecord partRecord = null)
        {
            var hediff = (Hediff)Activator.CreateInstance(def.hediffClass);
            hediff.def = def;
            hediff.pawn = pawn;
            hediff.Part = partRecord;
            // Severity starts at a fixed 1 here, while the game starts it at the def's
            // initialSeverity.
            hediff.Severity = 1f;
            return hediff;
        }
    }

    public class HediffSet
    {
        public Pawn pawn;
        public List<Hediff> hediffs = new List<Hediff>();

        public HediffSet(Pawn pawn) => this.pawn = pawn;

        public bool PartIsMissing(BodyPartRecord part) => hediffs.Any(h => h.Part == part && h is Hediff_MissingPart);

        public IEnumerable<BodyPartRecord> GetNotMissingParts() => pawn.RaceProps.body.AllParts.Where(p => !PartIsMissing(p));

        /// <summary>The part's hit points less the severity of its injuries.</summary>
        public float GetPartHealth(BodyPartRecord part) =>
            Math.Max(0f, part.def.hitPoints - hediffs.OfType<Hediff_Injury>().Where(h => h.Part == part).Sum(h => h.Severity));
    }

    public class Pawn_HealthTracker
    {
        private readonly Pawn pawn;
        public HediffSet hediffSet;

        public Pawn_HealthTracker(Pawn pawn)
        {
            this.pawn = pawn;
            hediffSet = new HediffSet(pawn);
        }

        public Hediff AddHediff(HediffDef def, BodyPartRecord part = null, DamageInfo? dinfo = null, DamageWorker.DamageResult result = null)
        {
            Hediff hediff = HediffMaker.MakeHediff(def, pawn, part);
            AddHediff(hediff, part, dinfo, result);
            return hediff;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddHediff(Hediff hediff, BodyPartRecord part = null, DamageInfo? dinfo = null, DamageWorker.DamageResult result = null)
        {
            // Only sets the part and pawn and appends the hediff. The game's AddHediff also merges
            // the hediff with a like one already present and runs the hediff's add hooks.
            if (part != null) hediff.Part = part;
            hediff.pawn = pawn;
            hediffSet.hediffs.Add(hediff);
        }

        public void RemoveHediff(Hediff hediff) => hediffSet.hediffs.Remove(hediff);

        /// <summary>Heals the part and the parts below it: their bad hediffs, missing ones included, go.</summary>
        public void RestorePart(BodyPartRecord part)
        {
            var healed = new HashSet<BodyPartRecord>(part.ThisAndDescendants);
            hediffSet.hediffs.RemoveAll(h => h.def.isBad && healed.Contains(h.Part));
        }
    }
}
