// Stand-in for the game: the def classes the mod and the stand-in Core content use, and DefDatabase.
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;

namespace Verse
{
    public class Def
    {
        public string defName;
        public string label;
        public ModContentPack modContentPack;
    }

    public static class DefDatabase<T> where T : Def
    {
        private static readonly List<T> defs = new List<T>();

        public static IEnumerable<T> AllDefs => defs;

        public static void Add(T def) => defs.Add(def);

        internal static void Clear() => defs.Clear();

        public static T GetNamedSilentFail(string defName) => defs.Find(d => d.defName == defName);

        public static T GetNamed(string defName, bool errorOnFail = true)
        {
            T def = GetNamedSilentFail(defName);
            if (def == null && errorOnFail) Log.Error("Failed to find " + typeof(T).Name + " named " + defName);
            return def;
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class DefOf : Attribute { }

    public enum TechLevel { Undefined, Animal, Neolithic, Medieval, Industrial, Spacer, Ultra, Archotech }
    public enum ThingCategory { None, Pawn, Item, Building }
    public enum TickerType { Never, Normal }

    public class ThingDef : Def
    {
        public Type thingClass = typeof(ThingWithComps);
        public ThingCategory category;
        public TickerType tickerType;
        public TechLevel techLevel;
        public bool isTechHediff;
        public RaceProperties race;
        public List<VerbProperties> verbs;
        public List<StatModifier> statBases;
        public List<CompProperties> comps = new List<CompProperties>();
        private List<RecipeDef> allRecipesCached;

        public List<VerbProperties> Verbs => verbs ?? new List<VerbProperties>();

        public T GetCompProperties<T>() where T : CompProperties => comps.OfType<T>().FirstOrDefault();

        /// <summary>
        /// The list is built on first read from the recipes that name this def in recipeUsers, and
        /// then kept; RimWorld's ThingDef also adds the recipes given in its own recipes field,
        /// which this stub lacks.
        /// </summary>
        public List<RecipeDef> AllRecipes => allRecipesCached ??
            (allRecipesCached = DefDatabase<RecipeDef>.AllDefs.Where(r => r.recipeUsers != null && r.recipeUsers.Contains(this)).ToList());
    }

    public class RaceProperties
    {
        public BodyDef body;
        public bool isFlesh = true;

        public bool IsFlesh => isFlesh;
    }

    public class VerbProperties
    {
        public float range;
        public bool requireLineOfSight = true;
        public float warmupTime;
    }

    public class CompProperties
    {
        public Type compClass = typeof(ThingComp);
    }

    public class HediffDef : Def
    {
        public Type hediffClass = typeof(Hediff);
        public bool isBad = true;
        public bool countsAsAddedPartOrImplant;
        public ThingDef spawnThingOnRemoved;
    }

    public class BodyDef : Def
    {
        public BodyPartRecord corePart;

        public List<BodyPartRecord> AllParts => corePart.ThisAndDescendants.ToList();

        public IEnumerable<BodyPartRecord> GetPartsWithDef(BodyPartDef def) => AllParts.Where(p => p.def == def);
    }

    public class BodyPartDef : Def
    {
        public float hitPoints = 10f;
    }

    public class BodyPartRecord
    {
        public BodyPartDef def;
        public string customLabel;
        public List<BodyPartRecord> parts = new List<BodyPartRecord>();

        public string Label => customLabel ?? def.label;

        internal IEnumerable<BodyPartRecord> ThisAndDescendants => new[] { this }.Concat(parts.SelectMany(p => p.ThisAndDescendants));
    }

    public class RecipeDef : Def
    {
        public Type workerClass = typeof(RecipeWorker);
        public string jobString;
        public float workAmount;
        public bool targetsBodyPart = true;
        public bool anesthetize = true;
        public float surgerySuccessChanceFactor = 1f;
        public HediffDef addsHediff;
        public HediffDef removesHediff;
        public List<IngredientCount> ingredients = new List<IngredientCount>();
        public ThingFilter fixedIngredientFilter = new ThingFilter();
        public ThingFilter defaultIngredientFilter;
        public List<BodyPartDef> appliedOnFixedBodyParts = new List<BodyPartDef>();
        public List<ThingDef> recipeUsers;
        private RecipeWorker workerInt;

        public RecipeWorker Worker
        {
            get
            {
                if (workerInt == null)
                {
                    workerInt = (RecipeWorker)Activator.CreateInstance(workerClass);
                    workerInt.recipe = this;
                }
                return workerInt;
            }
        }
    }

    public class IngredientCount
    {
        public ThingFilter filter = new ThingFilter();
    }

    public class ThingFilter
    {
        public List<ThingDef> thingDefs = new List<ThingDef>();

        /// <summary>
        /// Only defs put in thingDefs pass; RimWorld's ThingFilter also allows things by thing
        /// categories and special filters.
        /// </summary>
        public bool Allows(ThingDef def) => thingDefs.Contains(def);
    }

    public class JobDef : Def
    {
        public Type driverClass;
        public string reportString;
    }

    public class StatDef : Def { }

    public class StatModifier
    {
        public StatDef stat;
        public float value;
    }

    public class SoundDef : Def { }

    public class EffecterDef : Def { }

    public class MessageTypeDef : Def { }

    public class ThoughtDef : Def
    {
        public Type workerClass;
        public List<ThoughtStage> stages = new List<ThoughtStage>();
        private ThoughtWorker workerInt;

        public ThoughtWorker Worker
        {
            get
            {
                // A ThoughtDef with no workerClass throws here, since Activator.CreateInstance
                // gets null; RimWorld's returns a null Worker in that case.
                if (workerInt == null)
                {
                    workerInt = (ThoughtWorker)Activator.CreateInstance(workerClass);
                    workerInt.def = this;
                }
                return workerInt;
            }
        }
    }

    public class ThoughtStage
    {
        public string label;
        public string description;
        public float baseMoodEffect;
    }

    public class TraitDef : Def { }
}

namespace Verse.AI
{
    public class ReservationLayerDef : Def { }
}

namespace RimWorld
{
    using Verse;

    [DefOf]
    public static class StatDefOf
    {
        public static StatDef MarketValue;
    }

    [DefOf]
    public static class HediffDefOf
    {
        public static HediffDef MissingBodyPart;
    }

    [DefOf]
    public static class MessageTypeDefOf
    {
        public static MessageTypeDef PositiveEvent;
    }

    [DefOf]
    public static class TraitDefOf
    {
        public static TraitDef Transhumanist;
    }

    [DefOf]
    public static class EffecterDefOf
    {
        public static EffecterDef Surgery;
    }

    [DefOf]
    public static class SoundDefOf
    {
        public static SoundDef Recipe_Surgery;
    }
}
