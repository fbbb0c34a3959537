using System;
using System.Linq;

namespace ParticlePlayground {
	/// <summary>Smooth, deterministic simplex noise in three and four dimensions, within [-1, 1].</summary>
	public class SimplexNoise {
		static readonly int[] perm = MakePermutation();
		
		static int[] MakePermutation() {
			Random random = new Random(0);
			int[] p = Enumerable.Range(0, 256).OrderBy(_ => random.Next()).ToArray();
			return p.Concat(p).ToArray();
		}
		
		public double noise(double x, double y, double z) { return Noise(x, y, z); }
		
		public double noise(double x, double y, double z, double w) { return Noise(x, y, z, w); }
		
		// Sums the falloff of the n + 1 corners of the simplex around the point, each with a gradient
		// of ones and minus ones with one axis left out, picked by hashing the corner.
		static double Noise(params double[] point) {
			int n = point.Length;
			double skew = (Math.Sqrt(n + 1) - 1) / n, unskew = (1 - 1 / Math.Sqrt(n + 1)) / n;
			int[] cell = new int[n], offset = new int[n];
			double[] d = new double[n];
			double s = point.Sum() * skew, t = 0;
			for (int k = 0; k < n; k++) {
				cell[k] = (int)Math.Floor(point[k] + s);
				t += cell[k];
			}
			t *= unskew;
			for (int k = 0; k < n; k++) d[k] = point[k] - (cell[k] - t);
			int[] order = Enumerable.Range(0, n).OrderByDescending(k => d[k]).ToArray();
			double sum = 0;
			for (int corner = 0; corner <= n; corner++) {
				if (corner > 0) offset[order[corner - 1]] = 1;
				double falloff = 0.6, dot = 0;
				int hash = 0;
				for (int k = n - 1; k >= 0; k--) hash = perm[((cell[k] + offset[k]) & 255) + hash];
				for (int k = 0; k < n; k++) {
					double x = d[k] - offset[k] + corner * unskew;
					falloff -= x * x;
					if (k != hash % n) dot += ((hash >> k) & 1) == 0 ? x : -x;
				}
				if (falloff > 0) sum += falloff * falloff * falloff * falloff * dot;
			}
			return (n == 3 ? 32 : 27) * sum;
		}
	}
}
