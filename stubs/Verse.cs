// Stand-in for Verse, the game's core: mods and their settings, messages, the log, things and
// buildings, and the immediate-mode widgets, which draw nothing.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml.Linq;
using RimWorld;
using UnityEngine;

namespace Verse
{
	public class ModContentPack { }

	public abstract class Mod
	{
		/// <summary>The folder of the settings files; the caller may set it.</summary>
		public static string SettingsFolder = Environment.CurrentDirectory;

		ModSettings modSettings;

		public Mod(ModContentPack content) { }

		string SettingsFile => Path.Combine(SettingsFolder, "Mod_" + GetType().Name + ".xml");

		public T GetSettings<T>() where T : ModSettings, new()
		{
			if (modSettings == null)
			{
				modSettings = new T();
				if (File.Exists(SettingsFile)) Scribe.Load(SettingsFile, modSettings.ExposeData);
			}
			return (T)modSettings;
		}

		public virtual void DoSettingsWindowContents(Rect inRect) { }

		public virtual string SettingsCategory() => "";

		public virtual void WriteSettings() => Scribe.Save(SettingsFile, modSettings.ExposeData);
	}

	public abstract class ModSettings
	{
		public virtual void ExposeData() { }
	}

	public enum LoadSaveMode { Inactive, Saving, LoadingVars }

	/// <summary>Saves the values that an ExposeData looks up to an XML file, and loads them back.</summary>
	public static class Scribe
	{
		public static LoadSaveMode mode;

		internal static XElement node;

		public static void Save(string path, Action exposeData)
		{
			mode = LoadSaveMode.Saving;
			node = new XElement("saved");
			exposeData();
			node.Save(path);
			mode = LoadSaveMode.Inactive;
		}

		public static void Load(string path, Action exposeData)
		{
			mode = LoadSaveMode.LoadingVars;
			node = XElement.Load(path);
			exposeData();
			mode = LoadSaveMode.Inactive;
		}
	}

	public static class Scribe_Values
	{
		public static void Look<T>(ref T value, string label, T defaultValue = default)
		{
			if (Scribe.mode == LoadSaveMode.Saving)
				Scribe.node.Add(new XElement(label, Convert.ToString(value, CultureInfo.InvariantCulture)));
			else if (Scribe.mode == LoadSaveMode.LoadingVars)
				value = Scribe.node.Element(label) is XElement e ? (T)Convert.ChangeType(e.Value, typeof(T), CultureInfo.InvariantCulture) : defaultValue;
		}
	}

	public class Listing_Standard
	{
		/// <summary>The text that a person types into each numeric field, by the field's label.</summary>
		public static readonly Dictionary<string, string> Typed = new();

		public void Begin(Rect rect) { }

		/// <summary>
		/// Reads the text from Typed instead of a drawn text field, and only draws a label; a
		/// parsed number is clamped to min..max, and text that fails to parse leaves val as it was.
		/// </summary>
		public void TextFieldNumericLabeled(string label, ref float val, ref string buffer, float min, float max)
		{
			if (Typed.TryGetValue(label, out string text))
			{
				buffer = text;
				if (float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float typed)) val = Math.Max(min, Math.Min(max, typed));
			}
			Widgets.Label(default, label + (string.IsNullOrEmpty(buffer) ? val.ToString(CultureInfo.InvariantCulture) : buffer));
		}

		public void End() { }
	}

	public static class Log
	{
		/// <summary>
		/// Writes to the console only, where the game's Log.Message adds the text to its in-game
		/// log.
		/// </summary>
		public static void Message(string text) => Console.WriteLine(text);
	}

	[AttributeUsage(AttributeTargets.Class)]
	public class StaticConstructorOnStartup : Attribute { }

	public class MessageTypeDef { }

	public static class Messages
	{
		/// <summary>Every message shown, oldest first.</summary>
		public static readonly List<string> Received = new();

		/// <summary>
		/// Records the text and ignores the message type and the historical flag; nothing is shown
		/// on screen, unlike the game.
		/// </summary>
		public static void Message(string text, MessageTypeDef def, bool historical = true) => Received.Add(text);
	}

	public class Thing
	{
		public bool brokenDown;

		public virtual void Tick() { }

		public virtual void ExposeData() { }
	}

	public class Building : Thing
	{
		public CompPower PowerComp;
	}

	public enum GameFont { Tiny, Small }

	public static class Text
	{
		public static TextAnchor Anchor;

		public static GameFont Font;
	}

	public static class Widgets
	{
		public static void DrawMenuSection(Rect rect) { }

		/// <summary>Every label drawn, oldest first.</summary>
		public static readonly List<string> Drawn = new();

		public static void Label(Rect rect, string label) => Drawn.Add(label);

		public static void DrawTextureFitted(Rect outerRect, Texture2D tex, float scale) { }

		public static void DrawHighlightIfMouseover(Rect rect) { }

		/// <summary>
		/// True only when the stub's Input.Click point lies in the rect; no mouse event is read.
		/// </summary>
		public static bool ButtonInvisible(Rect butRect) => butRect.Contains(Input.Click);

		public static void DrawBoxSolid(Rect rect, Color color) { }

		public static void DrawLineHorizontal(float x, float y, float length) { }
	}

	public static class TooltipHandler
	{
		public static void TipRegion(Rect rect, string tip) { }
	}

	public static class GenMath
	{
		public static float LerpDoubleClamped(float inFrom, float inTo, float outFrom, float outTo, float x) =>
			outFrom + (outTo - outFrom) * Mathf.Clamp01((x - inFrom) / (inTo - inFrom));
	}

	public static class Pulser
	{
		public static float PulseBrightness(float frequency, float minBrightness = 0f) =>
			minBrightness + (1f - minBrightness) * (float)(1 + Math.Sin(Environment.TickCount * frequency * Math.PI / 1000)) / 2;
	}

	public static class Extensions
	{
		public static Rect ContractedBy(this Rect rect, float margin) =>
			new Rect(rect.x + margin, rect.y + margin, rect.width - 2 * margin, rect.height - 2 * margin);

		public static Rect CenteredOnXIn(this Rect rect, Rect other) =>
			new Rect(other.x + (other.width - rect.width) / 2, rect.y, rect.width, rect.height);

		public static Rect CenteredOnYIn(this Rect rect, Rect other) =>
			new Rect(rect.x, other.y + (other.height - rect.height) / 2, rect.width, rect.height);

		public static string ToStringPercent(this float f, string format) => (f * 100).ToString(format) + "%";

		public static string ToStringTemperature(this float celsius, string format) => celsius.ToString(format) + "°C";

		/// <summary>No language data here: the key stands for its text, followed by the arguments.</summary>
		public static string Translate(this string key, params object[] args) => string.Join(" ", key, string.Join(" ", args)).Trim();

		public static int Count<T>(this List<T> list, Predicate<T> predicate) => list.FindAll(predicate).Count;
	}
}
