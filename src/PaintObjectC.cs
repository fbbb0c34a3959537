using UnityEngine;
using System;
using System.Collections.Generic;

namespace ParticlePlayground {
	/// <summary>One painted point, kept local to the transform it was painted on.</summary>
	[Serializable]
	public class PaintPositionC {
		public Vector3 position, normal, localPosition, localNormal;
		public Quaternion rotation = Quaternion.identity;
		public Color32 color;
		public Transform parent;
	}
	
	/// <summary>Painted points that follow the transforms they were painted on.</summary>
	[Serializable]
	public class PaintObjectC {
		public List<PaintPositionC> paintPositions = new List<PaintPositionC>();
		public int positionLength;
		public bool initialized;
		
		/// <summary>Readies the object, keeping the points already painted.</summary>
		public void Initialize() {
			positionLength = paintPositions.Count;
			initialized = true;
		}
		
		/// <summary>Paints a point at a position with a normal and colour on parent, which may be null.</summary>
		public void Paint(Vector3 position, Vector3 normal, Transform parent, Color32 color) {
			PaintPositionC paintPosition = new PaintPositionC { position = position, normal = normal, localPosition = position, localNormal = normal, color = color, parent = parent };
			if (parent != null) {
				paintPosition.localPosition = parent.InverseTransformPoint(position);
				paintPosition.localNormal = Quaternion.Inverse(parent.rotation) * normal;
				paintPosition.rotation = parent.rotation;
			}
			paintPositions.Add(paintPosition);
			positionLength = paintPositions.Count;
		}
		
		/// <summary>Refreshes the point that particle index uses from its parent, on the main thread.</summary>
		public void Update(int index) {
			PaintPositionC paintPosition = paintPositions[index % positionLength];
			if (paintPosition.parent == null) return;
			paintPosition.rotation = paintPosition.parent.rotation;
			paintPosition.position = paintPosition.parent.localToWorldMatrix.MultiplyPoint3x4(paintPosition.localPosition);
			paintPosition.normal = paintPosition.rotation * paintPosition.localNormal;
		}
		
		public Vector3 GetPosition(int index) { return paintPositions[index % positionLength].position; }
		public Vector3 GetNormal(int index) { return paintPositions[index % positionLength].normal; }
		public Color32 GetColor(int index) { return paintPositions[index % positionLength].color; }
		public Quaternion GetRotation(int index) { return paintPositions[index % positionLength].rotation; }
	}
}
