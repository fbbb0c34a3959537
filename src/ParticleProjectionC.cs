using UnityEngine;
using System;

namespace ParticlePlayground {
	/// <summary>An image projected from a transform onto the scene's colliders, one ray per pixel.</summary>
	[Serializable]
	public class ParticleProjectionC {
		public Texture2D projectionTexture;
		public Transform projectionTransform;
		public bool liveUpdate;
		public bool hasRefreshed;
		public bool initialized;
		public int positionLength;
		Color32[] colors = new Color32[0];
		Vector3[] positions = new Vector3[0], normals = new Vector3[0];
		Matrix4x4 projectorMatrix;
		Vector3 projectorForward;
		
		public void Initialize() {
			colors = projectionTexture.GetPixels32();
			positionLength = colors.Length;
			positions = new Vector3[positionLength];
			normals = new Vector3[positionLength];
			initialized = true;
		}
		
		/// <summary>Takes the projector's transform on the main thread.</summary>
		public void UpdateSource() {
			projectorMatrix = projectionTransform.localToWorldMatrix;
			projectorForward = projectionTransform.forward;
		}
		
		/// <summary>Casts a ray from each pixel on the projector's plane along its forward; a miss leaves the point on the plane.</summary>
		public void Update() {
			for (int i = 0; i < positionLength; i++) {
				Vector3 origin = projectorMatrix.MultiplyPoint3x4(new Vector3(i % projectionTexture.width, i / projectionTexture.width, 0));
				RaycastHit hit;
				if (Physics.Raycast(origin, projectorForward, out hit)) {
					positions[i] = hit.point;
					normals[i] = hit.normal;
				} else {
					positions[i] = origin;
					normals[i] = -projectorForward;
				}
			}
		}
		
		public Vector3 GetPosition(int index) { return positions[index % positionLength]; }
		public Vector3 GetNormal(int index) { return normals[index % positionLength]; }
		public Color32 GetColor(int index) { return colors[index % positionLength]; }
	}
}
