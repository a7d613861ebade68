/*
 * Holds the mod's saved settings and draws the window that edits them. The Mod constructor loads
 * the settings into the static settings field that other classes read, then applies every Harmony
 * patch in the assembly. Toggling the awesome checkbox rewrites countsAsAddedPartOrImplant on each
 * patched hediff def at once, while lance settings reach LancePatcher.ApplyLanceSettings only when
 * settings are written. Value sliders store a step that StepToValue maps onto a three-band price
 * scale.
 */
using System.Linq;
using Verse;
using UnityEngine;
using RimWorld;
using HarmonyLib;

namespace TrueArchotechnology
{
    public class TrueArchotechnologySettings : ModSettings
    {
        public bool indestructibleArchotech = true;
        /// <summary>
        /// Set by a slider from 0 to 100 and labelled as a percent.
        /// </summary>
        public float archotechDamageReduction = 50f;
        public bool extractArchotechFromCorpses = false;
        public bool archotechPartsAreAwesome = true;
        public bool lancesOldFunctionality = true;
        /// <summary>
        /// Value steps run 0 to 280, where 0 means keep the default value; StepToValue turns a step
        /// into a price.
        /// </summary>
        public int shockLanceValueStep = 0;
        public int insanityLanceValueStep = 0;
        /// <summary>
        /// Charge steps run 0 to 11, where 0 means default and 11 is shown as infinite.
        /// </summary>
        public int shockLanceCharges = 1;
        public int insanityLanceCharges = 1;
        public bool emanatorGivesRecreation = true;

        public override void ExposeData()
        {
            base.ExposeData();
            // Each key's default matches its field initializer, so a missing key loads the same
            // value a fresh install has.
            Scribe_Values.Look(ref indestructibleArchotech, "indestructibleArchotech", true);
            Scribe_Values.Look(ref archotechDamageReduction, "archotechDamageReduction", 50f);
            Scribe_Values.Look(ref extractArchotechFromCorpses, "extractArchotechFromCorpses", false);
            Scribe_Values.Look(ref archotechPartsAreAwesome, "archotechPartsAreAwesome", true);
            Scribe_Values.Look(ref lancesOldFunctionality, "lancesOldFunctionality", true);
            Scribe_Values.Look(ref shockLanceValueStep, "shockLanceValueStep", 0);
            Scribe_Values.Look(ref insanityLanceValueStep, "insanityLanceValueStep", 0);
            Scribe_Values.Look(ref shockLanceCharges, "shockLanceCharges", 1);
            Scribe_Values.Look(ref insanityLanceCharges, "insanityLanceCharges", 1);
            Scribe_Values.Look(ref emanatorGivesRecreation, "emanatorGivesRecreation", true);
        }
    }

    public class TrueArchotechnologyMod : Mod
    {
        public static TrueArchotechnologySettings settings;

        public TrueArchotechnologyMod(ModContentPack content) : base(content)
        {
            // Assigned before PatchAll, so the static field is already filled when the patches are
            // installed.
            settings = GetSettings<TrueArchotechnologySettings>();
            var harmony = new Harmony("com.truearchotechnology.patch");
            harmony.PatchAll();
        }

        public override void DoSettingsWindowContents(Rect inRect)
        {
            Listing_Standard listing = new Listing_Standard();
            listing.Begin(inRect);

            listing.CheckboxLabeled("Indestructible Archotech Parts", ref settings.indestructibleArchotech, "If enabled, installed Archotech parts can be damaged to 1 HP but will never be completely destroyed.");
            listing.Gap();

            listing.Label($"Archotech Damage Reduction: {Mathf.RoundToInt(settings.archotechDamageReduction)}%", -1f, "Reduces all incoming damage to Archotech parts by this percentage.");
            settings.archotechDamageReduction = listing.Slider(settings.archotechDamageReduction, 0f, 100f);
            listing.Gap();

            listing.CheckboxLabeled("Extract Archotech from Corpses", ref settings.extractArchotechFromCorpses, "If enabled, allows you to extract Archotech parts directly from dead bodies without surgery.");
            listing.Gap();

            // The old value is kept so the hediff defs are rewritten only on the frame the
            // checkbox changes, not on every redraw.
            bool oldAwesome = settings.archotechPartsAreAwesome;
            listing.CheckboxLabeled("Archotech Parts Are Awesome", ref settings.archotechPartsAreAwesome, "If enabled, Archotech parts are treated as 'natural flesh' for Body Purists, and give Body Modders a massive unique mood buff.");
            if (oldAwesome != settings.archotechPartsAreAwesome)
            {
                ApplyAwesomeSetting();
            }

            listing.GapLine();

            listing.Gap();
            listing.Label("<b>Psychic Lance Options</b>");

            listing.CheckboxLabeled("Restore Old Lance Functionality", ref settings.lancesOldFunctionality, "Removes range and Line of Sight limitations, and removes warmup time for both lances.");
            listing.Gap();

            // Step 0 shows Use Default; otherwise the step's dollar value, e.g. step 150 shows
            // $6,000.
            string shockVal = settings.shockLanceValueStep == 0 ? "Use Default" : $"${StepToValue(settings.shockLanceValueStep):N0}";
            listing.Label("Shock Lance Value: " + shockVal);
            settings.shockLanceValueStep = Mathf.RoundToInt(listing.Slider(settings.shockLanceValueStep, 0, 280));

            string shockCharges = GetChargesLabel(settings.shockLanceCharges);
            listing.Label("Shock Lance Charges: " + shockCharges);
            settings.shockLanceCharges = Mathf.RoundToInt(listing.Slider(settings.shockLanceCharges, 0, 11));

            listing.Gap();

            string insanityVal = settings.insanityLanceValueStep == 0 ? "Use Default" : $"${StepToValue(settings.insanityLanceValueStep):N0}";
            listing.Label("Insanity Lance Value: " + insanityVal);
            settings.insanityLanceValueStep = Mathf.RoundToInt(listing.Slider(settings.insanityLanceValueStep, 0, 280));

            string insanityCharges = GetChargesLabel(settings.insanityLanceCharges);
            listing.Label("Insanity Lance Charges: " + insanityCharges);
            settings.insanityLanceCharges = Mathf.RoundToInt(listing.Slider(settings.insanityLanceCharges, 0, 11));

            listing.Gap();
            listing.CheckboxLabeled("Psychic Emanator gives recreation", ref settings.emanatorGivesRecreation);

            listing.End();
            base.DoSettingsWindowContents(inRect);
        }

        public override string SettingsCategory()
        {
            return "True Archotechnology";
        }

        public override void WriteSettings()
        {
            base.WriteSettings();
            // Runs after the base class saves, so lance changes take effect on a settings write,
            // not while sliders move.
            LancePatcher.ApplyLanceSettings();
        }

        public static void ApplyAwesomeSetting()
        {
            // Returns quietly if the patcher has not yet built its set of hediff defs.
            if (ArchotechAutoPatcher.PatchedArchotechHediffs == null) return;
            
            foreach (var def in ArchotechAutoPatcher.PatchedArchotechHediffs)
            {
                // With the setting on, patched defs stop counting as added parts or implants;
                // turning it off sets the flag to true for all of them.
                def.countsAsAddedPartOrImplant = !settings.archotechPartsAreAwesome;
            }
        }

        /// <summary>
        /// Maps a slider step onto three linear bands: steps 1 to 100 go by 10 up to 1,000, steps
        /// 101 to 190 by 100 up to 10,000, and steps 191 to 280 by 1,000, so step 280 gives 10000 +
        /// 90 × 1000 = 100,000.
        /// </summary>
        public static float StepToValue(int step)
        {
            if (step == 0) return 0f;
            if (step <= 100) return step * 10f;
            if (step <= 190) return 1000f + (step - 100) * 100f;
            return 10000f + (step - 190) * 1000f;
        }

        /// <summary>
        /// Turns a charge step into its label: 0 is Use Default, 11 is Infinite, and 1 to 10 show
        /// the number itself.
        /// </summary>
        private string GetChargesLabel(int chargesStep)
        {
            if (chargesStep == 0) return "Use Default";
            if (chargesStep == 11) return "Infinite";
            return chargesStep.ToString();
        }
    }
}
