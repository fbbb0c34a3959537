// A plain stand-in for the Unity engine (not Unity's code): vector, quaternion and matrix maths,
// with only the members that the project and its example call.
using System;

namespace UnityEngine {
	public struct Vector3 {
		public float x, y, z;
		
		public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
		
		public static Vector3 zero { get { return new Vector3(0, 0, 0); } }
		public static Vector3 one { get { return new Vector3(1, 1, 1); } }
		public static Vector3 up { get { return new Vector3(0, 1, 0); } }
		public static Vector3 forward { get { return new Vector3(0, 0, 1); } }
		
		public float sqrMagnitude { get { return x * x + y * y + z * z; } }
		public float magnitude { get { return Mathf.Sqrt(sqrMagnitude); } }
		public Vector3 normalized { get { float m = magnitude; return m > 1e-5f ? this / m : zero; } }
		
		public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
		public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
		public static Vector3 operator -(Vector3 a) { return new Vector3(-a.x, -a.y, -a.z); }
		public static Vector3 operator *(Vector3 a, float d) { return new Vector3(a.x * d, a.y * d, a.z * d); }
		public static Vector3 operator *(float d, Vector3 a) { return a * d; }
		public static Vector3 operator /(Vector3 a, float d) { return new Vector3(a.x / d, a.y / d, a.z / d); }
		public static bool operator ==(Vector3 a, Vector3 b) { return (a - b).sqrMagnitude < 1e-10f; }
		public static bool operator !=(Vector3 a, Vector3 b) { return !(a == b); }
		public override bool Equals(object other) { return other is Vector3 v && this == v; }
		public override int GetHashCode() { return HashCode.Combine(x, y, z); }
		public override string ToString() { return $"({x:F2}, {y:F2}, {z:F2})"; }
		
		public static float Dot(Vector3 a, Vector3 b) { return a.x * b.x + a.y * b.y + a.z * b.z; }
		public static Vector3 Cross(Vector3 a, Vector3 b) { return new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x); }
		public static float Distance(Vector3 a, Vector3 b) { return (a - b).magnitude; }
		public static Vector3 Scale(Vector3 a, Vector3 b) { return new Vector3(a.x * b.x, a.y * b.y, a.z * b.z); }
		public static Vector3 Lerp(Vector3 a, Vector3 b, float t) { return a + (b - a) * Mathf.Clamp01(t); }
		public static Vector3 Reflect(Vector3 direction, Vector3 normal) { return direction - 2 * Dot(direction, normal) * normal; }
		public static Vector3 ClampMagnitude(Vector3 v, float maxLength) { return v.sqrMagnitude > maxLength * maxLength ? v.normalized * maxLength : v; }
		
		// Turns the direction of a toward b and moves its length linearly.
		public static Vector3 Slerp(Vector3 a, Vector3 b, float t) {
			t = Mathf.Clamp01(t);
			float ma = a.magnitude, mb = b.magnitude;
			if (ma < 1e-5f || mb < 1e-5f) return Lerp(a, b, t);
			Vector3 na = a / ma, nb = b / mb;
			float angle = Mathf.Acos(Mathf.Clamp(Dot(na, nb), -1, 1));
			float sin = Mathf.Sin(angle);
			Vector3 direction = sin < 1e-5f ? Lerp(na, nb, t).normalized : (na * Mathf.Sin((1 - t) * angle) + nb * Mathf.Sin(t * angle)) / sin;
			return direction * (ma + (mb - ma) * t);
		}
	}
	
	public struct Quaternion {
		public float x, y, z, w;
		
		public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
		
		public static Quaternion identity { get { return new Quaternion(0, 0, 0, 1); } }
		
		public static Quaternion AngleAxis(float angle, Vector3 axis) {
			float half = angle * Mathf.Deg2Rad * 0.5f;
			Vector3 v = axis.normalized * Mathf.Sin(half);
			return new Quaternion(v.x, v.y, v.z, Mathf.Cos(half));
		}
		
		// Turns around z, then x, then y, as the engine does.
		public static Quaternion Euler(Vector3 euler) {
			return AngleAxis(euler.y, Vector3.up) * AngleAxis(euler.x, new Vector3(1, 0, 0)) * AngleAxis(euler.z, Vector3.forward);
		}
		
		public static Quaternion Inverse(Quaternion q) { return new Quaternion(-q.x, -q.y, -q.z, q.w); }
		
		public static Quaternion operator *(Quaternion a, Quaternion b) {
			return new Quaternion(
				a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
				a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
				a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
				a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
		}
		
		public static Vector3 operator *(Quaternion q, Vector3 v) {
			Vector3 u = new Vector3(q.x, q.y, q.z);
			Vector3 t = 2 * Vector3.Cross(u, v);
			return v + q.w * t + Vector3.Cross(u, t);
		}
	}
	
	// An affine matrix: the top three rows, four columns each; the bottom row is 0 0 0 1.
	public struct Matrix4x4 {
		/// <summary>
		/// A default Matrix4x4 here has no array, so any member called on it throws a
		/// NullReferenceException; Unity's default is the zero matrix.
		/// </summary>
		float[] m;
		
		public static Matrix4x4 TRS(Vector3 position, Quaternion rotation, Vector3 scale) {
			Vector3 x = rotation * new Vector3(scale.x, 0, 0), y = rotation * new Vector3(0, scale.y, 0), z = rotation * new Vector3(0, 0, scale.z);
			return new Matrix4x4 { m = new[] { x.x, y.x, z.x, position.x, x.y, y.y, z.y, position.y, x.z, y.z, z.z, position.z } };
		}
		
		public void SetTRS(Vector3 position, Quaternion rotation, Vector3 scale) { this = TRS(position, rotation, scale); }
		
		public Vector3 MultiplyVector(Vector3 v) {
			return new Vector3(m[0] * v.x + m[1] * v.y + m[2] * v.z, m[4] * v.x + m[5] * v.y + m[6] * v.z, m[8] * v.x + m[9] * v.y + m[10] * v.z);
		}
		
		public Vector3 MultiplyPoint3x4(Vector3 p) { return MultiplyVector(p) + new Vector3(m[3], m[7], m[11]); }
		
		public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b) {
			float[] r = new float[12];
			for (int row = 0; row < 3; row++) {
				for (int col = 0; col < 4; col++) {
					r[row * 4 + col] = a.m[row * 4] * b.m[col] + a.m[row * 4 + 1] * b.m[4 + col] + a.m[row * 4 + 2] * b.m[8 + col] + (col == 3 ? a.m[row * 4 + 3] : 0);
				}
			}
			return new Matrix4x4 { m = r };
		}
	}
	
	public static class Mathf {
		public const float PI = (float)Math.PI;
		public const float Deg2Rad = PI / 180f;
		public const float Rad2Deg = 180f / PI;
		
		public static float Sqrt(float f) { return (float)Math.Sqrt(f); }
		public static float Sin(float f) { return (float)Math.Sin(f); }
		public static float Cos(float f) { return (float)Math.Cos(f); }
		public static float Acos(float f) { return (float)Math.Acos(f); }
		public static int RoundToInt(float f) { return (int)Math.Round(f); }
		public static float Clamp(float value, float min, float max) { return value < min ? min : value > max ? max : value; }
		public static float Clamp01(float value) { return Clamp(value, 0, 1); }
		public static float Lerp(float a, float b, float t) { return a + (b - a) * Clamp01(t); }
		
		static readonly int[] perm = MakePermutation();
		
		/// <summary>
		/// The permutation is a shuffle from a fixed seed, so the noise repeats between runs, but
		/// its values are not Unity's.
		/// </summary>
		static int[] MakePermutation() {
			Random random = new Random(1);
			int[] p = new int[512];
			for (int i = 0; i < 256; i++) p[i] = i;
			for (int i = 255; i > 0; i--) { int j = random.Next(i + 1); (p[i], p[j]) = (p[j], p[i]); }
			Array.Copy(p, 0, p, 256, 256);
			return p;
		}
		
		// 2D gradient noise: the faded blend of the dot products of the four lattice corners'
		// gradients with the offsets to the point, moved into [0, 1].
		public static float PerlinNoise(float x, float y) {
			int xi = (int)Math.Floor(x), yi = (int)Math.Floor(y);
			float fx = x - xi, fy = y - yi;
			Func<int, int, float> corner = (cx, cy) => {
				int hash = perm[perm[(xi + cx) & 255] + ((yi + cy) & 255)];
				float angle = hash * (2 * PI / 256);
				return Cos(angle) * (fx - cx) + Sin(angle) * (fy - cy);
			};
			Func<float, float> fade = f => f * f * f * (f * (f * 6 - 15) + 10);
			float u = fade(fx), v = fade(fy);
			float noise = Lerp(Lerp(corner(0, 0), corner(1, 0), u), Lerp(corner(0, 1), corner(1, 1), u), v);
			return Clamp01(noise / Sqrt(2) + 0.5f);
		}
	}
}
