/*
 * Gives Transhumanist pawns a mood thought whose stage rises with the number of installed hediffs
 * found in PatchedArchotechHediffs, but only while the archotechPartsAreAwesome setting is on.
 */
using Verse;
using RimWorld;
using UnityEngine;

namespace TrueArchotechnology
{
    public class ThoughtWorker_ArchotechAwesome : ThoughtWorker
    {
        protected override ThoughtState CurrentStateInternal(Pawn p)
        {
            if (!TrueArchotechnologyMod.settings.archotechPartsAreAwesome) return ThoughtState.Inactive;
            if (p.story == null || p.story.traits == null || !p.story.traits.HasTrait(TraitDefOf.Transhumanist)) return ThoughtState.Inactive;

            int count = 0;
            foreach (Hediff hediff in p.health.hediffSet.hediffs)
            {
                if (ArchotechAutoPatcher.PatchedArchotechHediffs.Contains(hediff.def))
                {
                    count++;
                }
            }

            if (count == 0) return ThoughtState.Inactive;

            // Stage index for 1 to 6 = 0 to 5
            int stage = Mathf.Min(count - 1, 5);
            return ThoughtState.ActiveAtStage(stage);
        }
    }
}
