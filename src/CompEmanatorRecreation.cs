/*
 * Raises the recreation need of nearby free colonists while the device runs. Every 250 ticks, if
 * the setting is on, the device is spawned and any power comp reports power, each spawned free
 * colonist within the radius gets the configured amount added to their recreation level.
 */
using Verse;
using RimWorld;

namespace TrueArchotechnology
{
    public class CompProperties_EmanatorRecreation : CompProperties
    {
        /// <summary>
        /// This amount is added once per 250-tick interval, not every tick. At the default 0.01, a
        /// colonist in range gains 0.04 per 1000 ticks.
        /// </summary>
        public float recreationPerRareTick = 0.01f;
        public float radius = 15f;

        public CompProperties_EmanatorRecreation()
        {
            compClass = typeof(CompEmanatorRecreation);
        }
    }

    public class CompEmanatorRecreation : ThingComp
    {
        public CompProperties_EmanatorRecreation Props => (CompProperties_EmanatorRecreation)props;

        public override void CompTick()
        {
            base.CompTick();
            if (!parent.IsHashIntervalTick(250)) return;
            if (!TrueArchotechnologyMod.settings.emanatorGivesRecreation) return;
            if (!parent.Spawned) return;

            var power = parent.GetComp<CompPowerTrader>();
            // With no power comp there is no power check, so a device without one gives recreation
            // whenever the setting is on.
            if (power != null && !power.PowerOn) return;

            var map = parent.Map;
            var pos = parent.Position;

            var pawns = map.mapPawns.FreeColonistsSpawned;
            for (int i = 0; i < pawns.Count; i++)
            {
                var pawn = pawns[i];
                if (pawn.needs != null && pawn.needs.joy != null)
                {
                    if (pos.DistanceTo(pawn.Position) <= Props.radius)
                    {
                        pawn.needs.joy.CurLevel += Props.recreationPerRareTick;
                    }
                }
            }
        }
    }
}
