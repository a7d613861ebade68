// Stand-in for the game: comps, surgery workers, needs, traits, thoughts and float menus that the
// mod builds on.
using System;
using System.Collections.Generic;
using System.Linq;
using Verse;
using Verse.AI;

namespace RimWorld
{
    public class CompProperties_Usable : CompProperties
    {
        public JobDef useJob;
        public string useLabel;
        public int useDuration;
    }

    public class CompUsable : ThingComp
    {
        public CompProperties_Usable Props => (CompProperties_Usable)props;

        public void UsedBy(Pawn p)
        {
            foreach (CompUseEffect effect in parent.comps.OfType<CompUseEffect>().ToList())
            {
                effect.DoEffect(p);
            }
        }
    }

    public class CompProperties_UseEffect : CompProperties { }

    public class CompUseEffect : ThingComp
    {
        public virtual void DoEffect(Pawn usedBy) { }
    }

    public class JobDriver_UseItem : JobDriver
    {
        private ThingWithComps Item => (ThingWithComps)job.GetTarget(TargetIndex.A).Thing;

        public override bool TryMakePreToilReservations(bool errorOnFailed) => pawn.Reserve(Item, job, 1, -1, null, errorOnFailed);

        protected override IEnumerable<Toil> MakeNewToils()
        {
            this.FailOnDestroyedOrNull(TargetIndex.A);
            yield return Toils_Goto.GotoThing(TargetIndex.A, PathEndMode.Touch);
            yield return Toils_General.Wait(Item.GetComp<CompUsable>().Props.useDuration, TargetIndex.A);
            Toil use = ToilMaker.MakeToil("Use");
            use.initAction = () => Item.GetComp<CompUsable>().UsedBy(pawn);
            yield return use;
        }
    }

    public class CompProperties_ApparelReloadable : CompProperties
    {
        public int maxCharges;
        public bool destroyOnEmpty;
    }

    public class CompProperties_Power : CompProperties { }

    public class CompPowerTrader : ThingComp
    {
        public bool PowerOn { get; set; } = true;
    }

    public class Bill { }

    public class RecipeWorker
    {
        public RecipeDef recipe;

        public virtual IEnumerable<BodyPartRecord> GetPartsToApplyOn(Pawn pawn, RecipeDef recipe) => Enumerable.Empty<BodyPartRecord>();

        public virtual void ApplyOnPawn(Pawn pawn, BodyPartRecord part, Pawn billDoer, List<Thing> ingredients, Bill bill) { }

        public virtual string GetLabelWhenUsedOn(Pawn pawn, BodyPartRecord part) => recipe.label;
    }

    public class Recipe_Surgery : RecipeWorker { }

    public class Recipe_RemoveBodyPart : Recipe_Surgery
    {
        /// <summary>
        /// Yields every part that is not missing. The game's Recipe_RemoveBodyPart yields only some
        /// of them, such as parts with an added part or parts it can drop clean.
        /// </summary>
        public override IEnumerable<BodyPartRecord> GetPartsToApplyOn(Pawn pawn, RecipeDef recipe) => pawn.health.hediffSet.GetNotMissingParts();
    }

    public class Need_Joy
    {
        private float curLevel = 0.5f;

        public float CurLevel
        {
            get => curLevel;
            set => curLevel = Math.Max(0f, Math.Min(1f, value));
        }
    }

    public class Pawn_NeedsTracker
    {
        public Need_Joy joy = new Need_Joy();
    }

    public class Trait
    {
        public TraitDef def;

        public Trait(TraitDef def) => this.def = def;
    }

    public class TraitSet
    {
        public List<Trait> allTraits = new List<Trait>();

        public void GainTrait(Trait trait) => allTraits.Add(trait);

        public bool HasTrait(TraitDef def) => allTraits.Any(t => t.def == def);
    }

    public class Pawn_StoryTracker
    {
        public TraitSet traits = new TraitSet();
    }

    public struct ThoughtState
    {
        public int StageIndex;
        public bool Active;

        public static ThoughtState Inactive => new ThoughtState { StageIndex = -1 };

        public static ThoughtState ActiveAtStage(int stageIndex) => new ThoughtState { StageIndex = stageIndex, Active = true };
    }

    public class ThoughtWorker
    {
        public ThoughtDef def;

        public ThoughtState CurrentState(Pawn p) => CurrentStateInternal(p);

        protected virtual ThoughtState CurrentStateInternal(Pawn p) => ThoughtState.Inactive;
    }

    public class FloatMenuContext
    {
        public FloatMenuContext(Pawn pawn) => FirstSelectedPawn = pawn;

        public Pawn FirstSelectedPawn { get; }
    }

    public abstract class FloatMenuOptionProvider
    {
        protected abstract bool Drafted { get; }
        protected abstract bool Undrafted { get; }
        protected abstract bool Multiselect { get; }
        protected virtual bool RequiresManipulation => false;

        public bool Applies(FloatMenuContext context) => AppliesInt(context);

        protected virtual bool AppliesInt(FloatMenuContext context) => true;

        public FloatMenuOption SingleOptionFor(Thing clickedThing, FloatMenuContext context) => GetSingleOptionFor(clickedThing, context);

        protected virtual FloatMenuOption GetSingleOptionFor(Thing clickedThing, FloatMenuContext context) => null;
    }

    public static class FloatMenuUtility
    {
        /// <summary>
        /// Returns the option untouched in this stub. The game's version can change it, for
        /// instance noting in the label that another pawn has reserved the target.
        /// </summary>
        public static FloatMenuOption DecoratePrioritizedTask(FloatMenuOption option, Pawn pawn, LocalTargetInfo target) => option;
    }

    public static class FloatMenuMakerMap
    {
        /// <summary>The options a colonist's right-click on a thing lists: the thing's comps', then every provider's.</summary>
        public static List<FloatMenuOption> GetOptions(Pawn pawn, Thing clickedThing)
        {
            var options = new List<FloatMenuOption>();
            if (clickedThing is ThingWithComps withComps)
            {
                options.AddRange(withComps.comps.SelectMany(c => c.CompFloatMenuOptions(pawn)));
            }
            var context = new FloatMenuContext(pawn);
            foreach (Type t in GenTypes.AllTypes.Where(t => t.IsSubclassOf(typeof(FloatMenuOptionProvider)) && !t.IsAbstract))
            {
                var provider = (FloatMenuOptionProvider)Activator.CreateInstance(t);
                FloatMenuOption option = provider.Applies(context) ? provider.SingleOptionFor(clickedThing, context) : null;
                if (option != null) options.Add(option);
            }
            return options;
        }
    }
}

namespace Verse
{
    public class FloatMenuOption
    {
        public string Label;
        public Action action;

        public FloatMenuOption(string label, Action action)
        {
            Label = label;
            this.action = action;
        }
    }
}
