using System;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using RimWorld;
using Rimatomics;
using RimatomicsPIDAT;
using Verse;

/// <summary>
/// The host's part: starts the mod as the game does, builds one reactor whose power net holds
/// batteries at the charges given as arguments, engages A/T and ticks it.
/// </summary>
public static class Program
{
	public static void Main(string[] args)
	{
		Start();
		ReactorControl rc = Build(args.Select(a => float.Parse(a, CultureInfo.InvariantCulture)).ToArray());
		rc.EngageAutoThrottle();
		for (int i = 1; i <= 5; i++)
		{
			rc.Tick();
			Console.WriteLine($"tick {i}: rod target {rc.CoreLink.TargetControlRodTo}");
		}
		Messages.Received.ForEach(Console.WriteLine);
	}

	/// <summary>The game creates each Mod with its content pack, then runs the startup static constructors.</summary>
	public static PIDATMod Start()
	{
		var mod = new PIDATMod(new ModContentPack());
		RuntimeHelpers.RunClassConstructor(typeof(PIDAutoThrottle).TypeHandle);
		return mod;
	}

	/// <summary>A core of 1000 W with one turbine of 600 W on both its nets and 800 W of cooling: an effective cap of 0.6.</summary>
	public static ReactorControl Build(params float[] charges)
	{
		var core = new reactorCore { MaxPowerPossible = 1000f, SteamNet = new SteamNet(), ColdWaterNet = new ColdWaterNet { CoolingCapacity = 800f } };
		var turbine = new Turbine { GenerationCapacity = 600f, CoolingNet = core.ColdWaterNet };
		core.SteamNet.Turbines.Add(turbine);
		core.ColdWaterNet.Turbines.Add(turbine);
		var net = new PowerNet();
		foreach (float charge in charges)
			net.batteryComps.Add(new CompPowerBattery { parent = new Thing(), storedEnergy = charge * 1000f, storedEnergyMax = 1000f });
		var rc = new ReactorControl { CoreLink = core, PowerComp = new CompPower { PowerNet = net } };
		rc.LoomNet.Cores.Add(core);
		return rc;
	}
}
