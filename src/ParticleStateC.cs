/*
 * Builds a fixed table of points, normals and colours from either a mesh or an image, then hands
 * them out by particle index. The getters wrap the index with modulo, so any number of particles
 * reuses the same points. Initialize must run before any getter, since positionLength starts at
 * zero.
 */
using UnityEngine;
using System;

namespace ParticlePlayground {
	/// <summary>A state: points from an image and/or a mesh, placed by stateTransform.</summary>
	[Serializable]
	public class ParticleStateC {
		public Texture2D stateTexture;
		public Mesh stateMesh;
		public Transform stateTransform;
		public bool initialized;
		public int positionLength;
		Vector3[] positions = new Vector3[0], normals = new Vector3[0];
		Color32[] colors = new Color32[0];
		
		/// <summary>Builds the points: a mesh's vertices and normals (coloured by the image at their UV), else one point per visible pixel.</summary>
		public void Initialize() {
			Color32[] pixels = stateTexture != null ? stateTexture.GetPixels32() : null;
			if (stateMesh != null) {
				positions = stateMesh.vertices;
				normals = stateMesh.normals;
				colors = new Color32[positions.Length];
				// With no texture the loop ends at once and every colour stays at its default.
				for (int i = 0; pixels != null && i < positions.Length; i++) {
					// The UV is clamped to [0, 1] and scaled to the last pixel: u 0.5 on a 64-wide
					// image gives round(31.5) = 32.
					int x = Mathf.RoundToInt(Mathf.Clamp01(stateMesh.uv[i].x) * (stateTexture.width - 1));
					int y = Mathf.RoundToInt(Mathf.Clamp01(stateMesh.uv[i].y) * (stateTexture.height - 1));
					colors[i] = pixels[y * stateTexture.width + x];
				}
			} else {
				int count = 0;
				// A first pass counts the pixels with alpha above zero, so the arrays can be sized
				// exactly before they are filled.
				foreach (Color32 pixel in pixels) {
					if (pixel.a > 0) count++;
				}
				positions = new Vector3[count];
				normals = new Vector3[count];
				colors = new Color32[count];
				int p = 0;
				for (int i = 0; i < pixels.Length; i++) {
					if (pixels[i].a == 0) continue;
					// Pixel i sits at column i % width and row i / width: in a 4-wide image, pixel
					// 9 lands at (1, 2, 0).
					positions[p] = new Vector3(i % stateTexture.width, i / stateTexture.width, 0);
					normals[p] = Vector3.forward;
					colors[p++] = pixels[i];
				}
			}
			positionLength = positions.Length;
			initialized = true;
		}
		
		/// <summary>
		/// Indices wrap: with 5 points, particle 12 uses point 2.
		/// </summary>
		public Vector3 GetPosition(int index) { return positions[index % positionLength]; }
		public Vector3 GetNormal(int index) { return normals[index % positionLength]; }
		public Color32 GetColor(int index) { return colors[index % positionLength]; }
	}
}
