/*
 * Filters the body parts offered by the base part-removal surgery, dropping any part that carries
 * a hediff whose def is in ArchotechAutoPatcher.PatchedArchotechHediffs, so those implants cannot
 * be removed this way.
 */
using System.Collections.Generic;
using Verse;
using RimWorld;

namespace TrueArchotechnology
{
    public class Recipe_RemoveBodyPart_ArchotechAware : Recipe_RemoveBodyPart
    {
        public override IEnumerable<BodyPartRecord> GetPartsToApplyOn(Pawn pawn, RecipeDef recipe)
        {
            foreach (BodyPartRecord part in base.GetPartsToApplyOn(pawn, recipe))
            {
                bool isArchotech = pawn.health.hediffSet.hediffs.Any(h => h.Part == part && ArchotechAutoPatcher.PatchedArchotechHediffs.Contains(h.def));
                if (!isArchotech)
                {
                    yield return part;
                }
            }
        }
    }
}
