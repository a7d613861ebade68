/*
 * Adjusts lance, implant and surgery defs once defs are loaded. LancePatcher rewrites both psychic
 * lances' verb range, line of sight, warmup, market value and charges from the settings, keeping each
 * lance's first-seen values so a zero step restores them. ArchotechAutoPatcher finds archotech
 * implants that have an install recipe, gives them a self-install use and an unanaesthetized
 * removal recipe, and fills the hediff set that the damage prefix reads. CompUsable_Archotech
 * stores the part a colonist picks from the float menu, and CompUseEffect_InstallArchotech reads
 * and clears that choice when the use finishes.
 */
using HarmonyLib;
using RimWorld;
using Verse;
using Verse.AI;
using System.Collections.Generic;
using System.Linq;

namespace TrueArchotechnology
{
    /// <summary>
    /// Snapshot of a lance def before any settings are applied, used to restore values when a
    /// setting returns to step 0.
    /// </summary>
    public class OriginalLanceValues
    {
        public float range;
        public bool requireLineOfSight;
        public float warmupTime;
        public float marketValue;
        public int maxCharges;
        public bool destroyOnEmpty;
    }

    [StaticConstructorOnStartup]
    public static class LancePatcher
    {
        /// <summary>
        /// These stay null until the first ApplyToLance call for that lance. After that they hold
        /// the untouched def values, because they are only assigned while null.
        /// </summary>
        private static OriginalLanceValues origShockValues;
        private static OriginalLanceValues origInsanityValues;

        static LancePatcher()
        {
            ApplyLanceSettings();
        }

        /// <summary>
        /// Each run works from the stored originals, so running it again gives the same result as a
        /// first run rather than compounding changes. A lance def that isn't loaded is skipped
        /// without error.
        /// </summary>
        public static void ApplyLanceSettings()
        {
            ThingDef shockLance = DefDatabase<ThingDef>.GetNamedSilentFail("Apparel_PsychicShockLance");
            ThingDef insanityLance = DefDatabase<ThingDef>.GetNamedSilentFail("Apparel_PsychicInsanityLance");

            var s = TrueArchotechnologyMod.settings;

            if (shockLance != null)
            {
                ApplyToLance(shockLance, ref origShockValues, s.lancesOldFunctionality, s.shockLanceValueStep, s.shockLanceCharges);
            }
            if (insanityLance != null)
            {
                ApplyToLance(insanityLance, ref origInsanityValues, s.lancesOldFunctionality, s.insanityLanceValueStep, s.insanityLanceCharges);
            }
        }

        private static void ApplyToLance(ThingDef def, ref OriginalLanceValues original, bool oldFunc, int valueStep, int chargesStep)
        {
            // Only the first verb is changed. The fallback defaults below never reach the def,
            // because every write further down is guarded by the same null check.
            var verb = def.Verbs?.Count > 0 ? def.Verbs[0] : null;
            var stat = def.statBases?.Find(s => s.stat == StatDefOf.MarketValue);
            var compCharged = def.GetCompProperties<CompProperties_ApparelReloadable>();

            if (original == null)
            {
                original = new OriginalLanceValues
                {
                    range = verb != null ? verb.range : 0f,
                    requireLineOfSight = verb != null ? verb.requireLineOfSight : true,
                    warmupTime = verb != null ? verb.warmupTime : 0f,
                    marketValue = stat != null ? stat.value : 0f,
                    maxCharges = compCharged != null ? compCharged.maxCharges : 1,
                    destroyOnEmpty = compCharged != null ? compCharged.destroyOnEmpty : true
                };
            }

            if (verb != null)
            {
                if (oldFunc)
                {
                    // With old functionality the lance can target any distance without line of
                    // sight or warmup. The radius-ring prefix below keeps this range from being drawn.
                    verb.range = 999.9f;
                    verb.requireLineOfSight = false;
                    verb.warmupTime = 0f;
                }
                else
                {
                    verb.range = original.range;
                    verb.requireLineOfSight = original.requireLineOfSight;
                    verb.warmupTime = original.warmupTime;
                }
            }

            if (stat != null)
            {
                // Step 0 restores the original market value; any other step is converted through
                // StepToValue.
                stat.value = valueStep == 0 ? original.marketValue : TrueArchotechnologyMod.StepToValue(valueStep);
            }

            if (compCharged != null)
            {
                // Example: step 0 restores the original charges and destroy flag; step 11 gives
                // 99999 charges and keeps the lance when empty; step 4 gives 4 charges with the
                // original destroy flag.
                if (chargesStep == 0)
                {
                    compCharged.maxCharges = original.maxCharges;
                    compCharged.destroyOnEmpty = original.destroyOnEmpty;
                }
                else if (chargesStep == 11)
                {
                    compCharged.maxCharges = 99999;
                    compCharged.destroyOnEmpty = false;
                }
                else
                {
                    compCharged.maxCharges = chargesStep;
                    compCharged.destroyOnEmpty = original.destroyOnEmpty;
                }
            }
        }
    }

    [HarmonyPatch(typeof(GenDraw), "DrawRadiusRing", new[] { typeof(IntVec3), typeof(float), typeof(UnityEngine.Color), typeof(System.Func<IntVec3, bool>) })]
    public static class Patch_PreventMassiveRadiusCrash
    {
        // Rings wider than GenRadial's precomputed radial pattern, such as the 999.9 lance range,
        // are skipped entirely by returning false.
        public static bool Prefix(float radius)
        {
            if (radius > GenRadial.MaxRadialPatternRadius - 1f)
            {
                return false;
            }
            return true;
        }
    }

    [StaticConstructorOnStartup]
    public static class ArchotechAutoPatcher
    {
        /// <summary>
        /// Hediff defs added by the auto-patched implants' install recipes. The AddHediff prefix
        /// protects any part that carries one of these.
        /// </summary>
        public static HashSet<HediffDef> PatchedArchotechHediffs;

        static ArchotechAutoPatcher()
        {
            PatchedArchotechHediffs = new HashSet<HediffDef>();
            var archotechImplants = DefDatabase<ThingDef>.AllDefs
                .Where(t => t.isTechHediff && t.techLevel == TechLevel.Archotech);

            foreach (var item in archotechImplants)
            {
                // Takes the first recipe that adds a hediff and accepts the item as an ingredient.
                // Implants with no such recipe are left unchanged.
                var recipe = DefDatabase<RecipeDef>.AllDefs.FirstOrDefault(r => 
                    r.addsHediff != null && r.ingredients.Any(i => i.filter.Allows(item)));

                if (recipe != null)
                {
                    if (item.comps == null) item.comps = new List<CompProperties>();

                    // An existing usable comp is kept. In that case no part can be picked from the
                    // menu, and DoEffect falls back to choosing the part automatically.
                    if (!item.comps.Any(c => c is CompProperties_Usable))
                    {
                        item.comps.Add(new CompProperties_Usable
                        {
                            compClass = typeof(CompUsable_Archotech),
                            useJob = DefDatabase<JobDef>.GetNamed("UseItem"),
                            useLabel = "Self-install " + item.label,
                            useDuration = 300
                        });
                    }

                    // This is added even when a usable comp was already present.
                    item.comps.Add(new CompProperties_UseEffect
                    {
                        compClass = typeof(CompUseEffect_InstallArchotech)
                    });

                    HediffDef hediff = recipe.addsHediff;
                    PatchedArchotechHediffs.Add(hediff);

                    RecipeDef removeRecipe = DefDatabase<RecipeDef>.AllDefs.FirstOrDefault(r => r.removesHediff == hediff);
                    // An existing removal recipe is reused, with anaesthesia turned off and its
                    // success chance factor raised to 99999.
                    if (removeRecipe != null)
                    {
                        removeRecipe.anesthetize = false;
                        removeRecipe.surgerySuccessChanceFactor = 99999f;
                    }
                    else
                    {
                        // Otherwise a new recipe is built for this hediff. It is handled by
                        // Recipe_RemoveArchotechPart, needs no ingredients and lists every flesh
                        // pawn race as a user.
                        removeRecipe = new RecipeDef
                        {
                            defName = "RemoveArchotech_" + item.defName,
                            label = "Remove " + item.label,
                            jobString = "Removing " + item.label + ".",
                            workerClass = typeof(Recipe_RemoveArchotechPart),
                            targetsBodyPart = true,
                            anesthetize = false,
                            surgerySuccessChanceFactor = 99999f,
                            workAmount = 500f,
                            removesHediff = hediff,
                            modContentPack = item.modContentPack,
                            ingredients = new List<IngredientCount>(),
                            fixedIngredientFilter = new ThingFilter(),
                            defaultIngredientFilter = new ThingFilter(),
                            recipeUsers = new List<ThingDef>()
                        };

                        foreach (var def in DefDatabase<ThingDef>.AllDefs.Where(d => d.category == ThingCategory.Pawn && d.race != null && d.race.IsFlesh))
                        {
                            if (!removeRecipe.recipeUsers.Contains(def))
                            {
                                removeRecipe.recipeUsers.Add(def);
                            }
                            // Clears each race's cached recipe list through reflection so that it
                            // is rebuilt with the new recipe included.
                            var cachedField = typeof(ThingDef).GetField("allRecipesCached", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                            if (cachedField != null) cachedField.SetValue(def, null);
                        }
                        // The recipe is registered only after every race lists it as a user.
                        DefDatabase<RecipeDef>.Add(removeRecipe);
                    }

                    Log.Message("[ArchotechAutoPatcher] Successfully patched " + item.defName + " for targeted self-installation and painless removal.");
                }
            }

            TrueArchotechnologyMod.ApplyAwesomeSetting();

            var removeBodyPart = DefDatabase<RecipeDef>.GetNamed("RemoveBodyPart", false);
            // The worker is swapped only if it is still exactly Recipe_RemoveBodyPart, so a worker
            // set elsewhere is left alone.
            if (removeBodyPart != null && removeBodyPart.workerClass == typeof(Recipe_RemoveBodyPart))
            {
                removeBodyPart.workerClass = typeof(Recipe_RemoveBodyPart_ArchotechAware);
            }
        }
    }

    public class CompUsable_Archotech : CompUsable
    {
        /// <summary>
        /// Maps a pawn to its chosen part. Written when a menu option is clicked; read and removed
        /// by CompUseEffect_InstallArchotech when the use ends.
        /// </summary>
        public Dictionary<Pawn, BodyPartRecord> TargetParts = new Dictionary<Pawn, BodyPartRecord>();

        public override IEnumerable<FloatMenuOption> CompFloatMenuOptions(Pawn selPawn)
        {
            // Takes the first recipe that adds a hediff and accepts the item as an ingredient, as
            // the patcher does.
            var recipe = DefDatabase<RecipeDef>.AllDefs.FirstOrDefault(r => r.addsHediff != null && r.ingredients.Any(i => i.filter.Allows(parent.def)));
            
            if (recipe == null)
            {
                yield break;
            }

            // Only the recipe's first fixed body part def is used. Recipes without fixed parts
            // show no menu entries.
            BodyPartDef fixedPartDef = recipe.appliedOnFixedBodyParts?.FirstOrDefault();
            if (fixedPartDef == null)
            {
                yield break;
            }

            List<BodyPartRecord> validParts = selPawn.RaceProps.body.GetPartsWithDef(fixedPartDef).ToList();
            if (!validParts.Any())
            {
                yield return new FloatMenuOption("Cannot install " + parent.Label + ": No compatible body parts", null);
                yield break;
            }

            bool anyValidPart = false;
            // Each matching part that doesn't already carry this hediff gets one option. Example:
            // with two matching parts and the implant already in one, only the other part is
            // offered.
            foreach (var part in validParts)
            {
                if (selPawn.health.hediffSet.hediffs.Any(h => h.Part == part && h.def == recipe.addsHediff))
                {
                    continue;
                }

                anyValidPart = true;

                string label = "Self-install " + parent.Label + " (" + part.Label + ")";
                var option = new FloatMenuOption(label, () =>
                {
                    // The choice is recorded before the job starts so DoEffect can find it. A
                    // second order by the same pawn overwrites the earlier choice.
                    TargetParts[selPawn] = part;
                    Job job = JobMaker.MakeJob(DefDatabase<JobDef>.GetNamed("UseItem"), parent);
                    selPawn.jobs.TryTakeOrderedJob(job);
                });
                
                yield return FloatMenuUtility.DecoratePrioritizedTask(option, selPawn, parent);
            }

            if (!anyValidPart)
            {
                yield return new FloatMenuOption("Cannot install " + parent.Label + ": Already installed on all valid parts", null);
            }
        }
    }

    public class CompUseEffect_InstallArchotech : CompUseEffect
    {
        public override void DoEffect(Pawn usedBy)
        {
            base.DoEffect(usedBy);
            // This uses the same recipe lookup as the menu, so the hediff added matches the one
            // the options were built from.
            RecipeDef recipe = DefDatabase<RecipeDef>.AllDefs.FirstOrDefault(r => r.addsHediff != null && r.ingredients.Any(i => i.filter.Allows(parent.def)));
            if (recipe == null) return;

            BodyPartRecord targetPart = null;
            
            var comp = parent.GetComp<CompUsable_Archotech>();
            // The stored choice is removed once read, so a later use by the same pawn doesn't
            // reuse it.
            if (comp != null && comp.TargetParts.TryGetValue(usedBy, out BodyPartRecord selectedPart))
            {
                targetPart = selectedPart;
                comp.TargetParts.Remove(usedBy);
            }

            if (targetPart == null)
            {
                BodyPartDef fixedPartDef = recipe.appliedOnFixedBodyParts?.FirstOrDefault();
                if (fixedPartDef == null) return;

                var parts = usedBy.RaceProps.body.GetPartsWithDef(fixedPartDef).ToList();
                // Fallback order is missing parts first, then parts with any bad hediff, then the
                // earliest listed. Example: with the left part missing and the right part healthy,
                // the left one is chosen.
                targetPart = parts.OrderByDescending(p => usedBy.health.hediffSet.PartIsMissing(p))
                    .ThenByDescending(p => usedBy.health.hediffSet.hediffs.Any(h => h.Part == p && h.def.isBad))
                    .FirstOrDefault();
            }

            if (targetPart != null)
            {
                // RestorePart runs first so that a missing part is made whole before the implant
                // hediff is attached to it.
                usedBy.health.RestorePart(targetPart);
                usedBy.health.AddHediff(recipe.addsHediff, targetPart);
                Messages.Message(string.Format("{0} has successfully interfaced with the {1} in their {2}.", 
                    usedBy.NameShortColored, parent.Label, targetPart.Label), 
                    usedBy, MessageTypeDefOf.PositiveEvent);

                // Only one item of a stack is used up: it is split off and destroyed, and the rest
                // of the stack remains.
                if (parent.stackCount > 1)
                {
                    parent.SplitOff(1).Destroy(DestroyMode.Vanish);
                }
                else
                {
                    parent.Destroy(DestroyMode.Vanish);
                }
            }
        }
    }

    public class Recipe_RemoveArchotechPart : Recipe_Surgery
    {
        /// <summary>
        /// Offers only parts that are present and carry the hediff this recipe removes.
        /// </summary>
        public override IEnumerable<BodyPartRecord> GetPartsToApplyOn(Pawn pawn, RecipeDef recipe)
        {
            if (recipe.removesHediff == null) yield break;
            foreach (BodyPartRecord part in pawn.health.hediffSet.GetNotMissingParts())
            {
                if (pawn.health.hediffSet.hediffs.Any(h => h.Part == part && h.def == recipe.removesHediff))
                {
                    yield return part;
                }
            }
        }

        public override void ApplyOnPawn(Pawn pawn, BodyPartRecord part, Pawn billDoer, List<Thing> ingredients, Bill bill)
        {
            Hediff hediff = pawn.health.hediffSet.hediffs.FirstOrDefault(x => x.def == recipe.removesHediff && x.Part == part);
            if (hediff != null)
            {
                // When the hediff def names a thing to spawn on removal, that thing is dropped at
                // the pawn's position.
                if (hediff.def.spawnThingOnRemoved != null)
                {
                    GenSpawn.Spawn(hediff.def.spawnThingOnRemoved, pawn.Position, pawn.Map);
                }
                // This is checked before removal. An added part replaced the natural one, so
                // removing it leaves the part marked missing; other hediffs leave the part intact.
                bool leftMissingPart = hediff is Hediff_AddedPart;
                pawn.health.RemoveHediff(hediff);
                if (leftMissingPart)
                {
                    pawn.health.AddHediff(HediffDefOf.MissingBodyPart, part);
                }
            }
        }

        public override string GetLabelWhenUsedOn(Pawn pawn, BodyPartRecord part)
        {
            // The label is built from the RemovePart translation key and the removed hediff's
            // label.
            return "RemovePart".Translate(recipe.removesHediff.label);
        }
    }
}
