// Stand-in for UnityEngine, the game engine: plain values, draw calls that draw nothing, and the
// mouse input that a caller places.
using System;

namespace UnityEngine
{
	public struct Rect
	{
		public float x, y, width, height;

		public Rect(float x, float y, float width, float height)
		{
			this.x = x; this.y = y; this.width = width; this.height = height;
		}

		public float xMax => x + width;

		public float yMax => y + height;

		internal bool Contains((float x, float y)? p) => p is var (px, py) && px >= x && px < xMax && py >= y && py < yMax;
	}

	public struct Color
	{
		public float r, g, b, a;

		public Color(float r, float g, float b, float a = 1f)
		{
			this.r = r; this.g = g; this.b = b; this.a = a;
		}

		public static Color yellow => new Color(1f, 0.92f, 0.016f);

		public static Color grey => new Color(0.5f, 0.5f, 0.5f);

		public static Color operator *(Color p, Color q) => new Color(p.r * q.r, p.g * q.g, p.b * q.b, p.a * q.a);
	}

	public enum ScaleMode { StretchToFill }

	public enum TextAnchor { UpperLeft, UpperCenter, MiddleLeft, LowerCenter }

	public class Texture2D { }

	public static class GUI
	{
		public static Color color;

		public static void BeginGroup(Rect position) { }

		public static void EndGroup() { }

		public static void DrawTexture(Rect position, Texture2D image, ScaleMode scaleMode, bool alphaBlend) { }
	}

	public static class Input
	{
		/// <summary>Where the caller placed a click and a held drag, in the drawn panel's coordinates.</summary>
		public static (float x, float y)? Click, Drag;

		/// <summary>The mouse buttons that the caller released.</summary>
		public static readonly bool[] ButtonUp = new bool[2];

		public static bool GetMouseButtonUp(int button) => ButtonUp[button];
	}

	public static class Mathf
	{
		public static float Clamp01(float value) => Math.Max(0f, Math.Min(1f, value));
	}
}
