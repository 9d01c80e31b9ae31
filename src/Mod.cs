/*
 * Defines the mod's settings: four numeric fields edited in the options window, saved with the
 * mod's settings, and copied into every reactor's PID controller in PIDAutoThrottle.rcDict
 * whenever settings are written, so running reactors use new gains without reloading.
 */
using UnityEngine;
using Verse;

namespace RimatomicsPIDAT
{
	public class PIDATMod : Mod
	{
		/// <summary>
		/// Assigned in the constructor; CheckForRC reads it to seed each new controller.
		/// </summary>
		public static PIDATSettings settings;

		public PIDATMod(ModContentPack content) : base(content)
		{
			settings = GetSettings<PIDATSettings>();
		}

		public override void DoSettingsWindowContents(Rect inRect)
		{
			Listing_Standard listing = new Listing_Standard();
			listing.Begin(inRect);
			listing.TextFieldNumericLabeled("Battery level setpoint: ", ref settings.batterySetpoint, ref settings.batterySetpointBuffer, 0f, 1E+09f);
			listing.TextFieldNumericLabeled("Proportional gain: ", ref settings.pidGainP, ref settings.pidGainPBuffer, 0f, 1E+09f);
			listing.TextFieldNumericLabeled("Integral gain: ", ref settings.pidGainI, ref settings.pidGainIBuffer, 0f, 1E+09f);
			listing.TextFieldNumericLabeled("Derivative gain: ", ref settings.pidGainD, ref settings.pidGainDBuffer, 0f, 1E+09f);
			listing.End();
			base.DoSettingsWindowContents(inRect);
		}

		public override string SettingsCategory()
		{
			return "Rimatomics PID-AT";
		}

		public override void WriteSettings()
		{
			base.WriteSettings();
			// The gain setters zero errorSum only when a value actually changes, so saving
			// unchanged settings keeps accumulated integral state.
			foreach (var item in PIDAutoThrottle.rcDict)
			{
				item.Value.Setpoint = settings.batterySetpoint;
				item.Value.Proportional = settings.pidGainP;
				item.Value.Integral = settings.pidGainI;
				item.Value.Derivative = settings.pidGainD;
			}
		}
	}

	public class PIDATSettings : ModSettings
	{
		public float batterySetpoint = 0.75f;

		public float pidGainP = 2f;

		public float pidGainI = 0.00004f;

		public float pidGainD = 250f;

		/// <summary>
		/// These text buffers hold in-progress field input; ExposeData does not save them, so they
		/// start null each session.
		/// </summary>
		public string batterySetpointBuffer;

		public string pidGainPBuffer;

		public string pidGainIBuffer;

		public string pidGainDBuffer;

		public override void ExposeData()
		{
			// If a key is missing from the settings file, the field loads as the initial value
			// declared above.
			Scribe_Values.Look(ref batterySetpoint, "batterySetpoint", 0.75f);
			Scribe_Values.Look(ref pidGainP, "pidGainP", 2f);
			Scribe_Values.Look(ref pidGainI, "pidGainI", 0.00004f);
			Scribe_Values.Look(ref pidGainD, "pidGainD", 250f);
			base.ExposeData();
		}
	}
}
