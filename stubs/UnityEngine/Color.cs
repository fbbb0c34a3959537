// A plain stand-in for the Unity engine (not Unity's code): colours, and gradients and curves that
// are linear between their keys, with only the members that the project and its example call.
using System;
using System.Linq;

namespace UnityEngine {
	public struct Color {
		public float r, g, b, a;
		
		public Color(float r, float g, float b, float a = 1) { this.r = r; this.g = g; this.b = b; this.a = a; }
		
		public static Color white { get { return new Color(1, 1, 1, 1); } }
		
		public static Color operator *(Color c, float d) { return new Color(c.r * d, c.g * d, c.b * d, c.a * d); }
		
		public static Color Lerp(Color a, Color b, float t) {
			t = Mathf.Clamp01(t);
			return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
		}
		
		public static implicit operator Color(Color32 c) { return new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f); }
	}
	
	public struct Color32 {
		public byte r, g, b, a;
		
		public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
		
		static byte ToByte(float f) { return (byte)Math.Round(Mathf.Clamp01(f) * 255); }
		
		public static implicit operator Color32(Color c) { return new Color32(ToByte(c.r), ToByte(c.g), ToByte(c.b), ToByte(c.a)); }
		
		public override string ToString() { return $"RGBA({r}, {g}, {b}, {a})"; }
	}
	
	public struct GradientColorKey {
		public Color color;
		public float time;
		
		public GradientColorKey(Color color, float time) { this.color = color; this.time = time; }
	}
	
	public struct GradientAlphaKey {
		public float alpha;
		public float time;
		
		public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
	}
	
	// Each channel is a linear curve through its keys.
	public class Gradient {
		AnimationCurve r = new AnimationCurve(new Keyframe(0, 1)), g = new AnimationCurve(new Keyframe(0, 1)), b = new AnimationCurve(new Keyframe(0, 1)), a = new AnimationCurve(new Keyframe(0, 1));
		
		public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) {
			r = new AnimationCurve(colorKeys.Select(k => new Keyframe(k.time, k.color.r)).ToArray());
			g = new AnimationCurve(colorKeys.Select(k => new Keyframe(k.time, k.color.g)).ToArray());
			b = new AnimationCurve(colorKeys.Select(k => new Keyframe(k.time, k.color.b)).ToArray());
			a = new AnimationCurve(alphaKeys.Select(k => new Keyframe(k.time, k.alpha)).ToArray());
		}
		
		public Color Evaluate(float time) {
			return new Color(r.Evaluate(time), g.Evaluate(time), b.Evaluate(time), a.Evaluate(time));
		}
	}
	
	public struct Keyframe {
		public float time, value;
		
		public Keyframe(float time, float value) { this.time = time; this.value = value; }
	}
	
	public class AnimationCurve {
		readonly Keyframe[] keys;
		
		public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }
		
		public float Evaluate(float time) {
			if (keys.Length == 0) return 0;
			int k = 0;
			while (k < keys.Length - 1 && keys[k + 1].time < time) k++;
			// Keys are joined by straight lines here; Unity's curve follows each key's tangents,
			// which the Keyframe(time, value) constructor sets flat, so Unity eases between keys
			// and gives other values between them.
			return k == keys.Length - 1 ? keys[k].value : Mathf.Lerp(keys[k].value, keys[k + 1].value, (time - keys[k].time) / (keys[k + 1].time - keys[k].time));
		}
	}
}
