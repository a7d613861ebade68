/*
 * Runs before each hediff is added to a pawn, and softens or blocks harm to body parts that carry
 * a patched archotech hediff. Returning false cancels the add; returning true lets it go ahead,
 * possibly with a lower injury severity. When parts are indestructible, missing-part hediffs are
 * blocked. Injuries are first scaled down by the percentage reduction, then capped so the part
 * keeps at least 1 health.
 */
using HarmonyLib;
using RimWorld;
using Verse;

namespace TrueArchotechnology
{
    [HarmonyPatch(typeof(Pawn_HealthTracker), "AddHediff", new[] { typeof(Hediff), typeof(BodyPartRecord), typeof(DamageInfo?), typeof(DamageWorker.DamageResult) })]
    public static class Patch_Pawn_HealthTracker_AddHediff
    {
        public static bool Prefix(Pawn_HealthTracker __instance, Hediff hediff, BodyPartRecord part, DamageInfo? dinfo, DamageWorker.DamageResult result, Pawn ___pawn)
        {
            BodyPartRecord targetPart = part ?? hediff.Part;
            if (targetPart == null) return true;

            bool indestructible = TrueArchotechnologyMod.settings.indestructibleArchotech;
            float damageReduction = TrueArchotechnologyMod.settings.archotechDamageReduction;
            
            if (!indestructible && damageReduction <= 0f) return true;

            // Only the exact part is checked, so an implant on a parent or child part gives no
            // protection here.
            bool hasArchotech = __instance.hediffSet.hediffs.Any(h => h.Part == targetPart && ArchotechAutoPatcher.PatchedArchotechHediffs.Contains(h.def));
            if (!hasArchotech) return true;

            if (indestructible && hediff is Hediff_MissingPart)
            {
                return false; 
            }

            if (hediff is Hediff_Injury injury)
            {
                if (damageReduction > 0f)
                {
                    // The reduction is a percentage. At 25, an injury of 10 becomes 7.5; at 100
                    // the multiplier is 0 and the injury is dropped.
                    float multiplier = 1f - (damageReduction / 100f);
                    injury.Severity *= multiplier;
                    if (injury.Severity <= 0f)
                    {
                        return false;
                    }
                }

                if (indestructible)
                {
                    float currentHealth = __instance.hediffSet.GetPartHealth(targetPart);
                    // Example: a part with 5 health allows at most 4 damage, so a 7.5 injury is
                    // capped to 4. At 1 health or less, the injury is dropped.
                    float maxDamageAllowed = currentHealth - 1f;
                    if (maxDamageAllowed <= 0f)
                    {
                        return false;
                    }
                    if (injury.Severity > maxDamageAllowed)
                    {
                        injury.Severity = maxDamageAllowed;
                    }
                }
            }
            return true;
        }
    }
}
