// A plain stand-in for the Unity engine (not Unity's code): ray casts against box colliders that
// are aligned with the world axes, with no physics simulation.
using System;
using System.Collections.Generic;

namespace UnityEngine {
	public struct RaycastHit {
		public Vector3 point;
		public Vector3 normal;
		public float distance;
	}
	
	public class BoxCollider : Component {
		internal static readonly List<BoxCollider> all = new List<BoxCollider>();
		public Vector3 center = Vector3.zero;
		public Vector3 size = Vector3.one;
		
		public BoxCollider() { lock (all) all.Add(this); }
	}
	
	public static class Physics {
		// The nearest box that the ray enters within maxDistance; a ray that starts inside a box does not hit it.
		public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = -1) {
			hitInfo = new RaycastHit { distance = float.PositiveInfinity };
			direction = direction.normalized;
			float[] o = { origin.x, origin.y, origin.z }, d = { direction.x, direction.y, direction.z };
			BoxCollider[] boxes;
			lock (BoxCollider.all) boxes = BoxCollider.all.ToArray();
			foreach (BoxCollider box in boxes) {
				if (!box.gameObject.activeSelf || (layerMask & (1 << box.gameObject.layer)) == 0) continue;
				Vector3 scale = box.transform.localScale, centre = box.transform.position + new Vector3(box.center.x * scale.x, box.center.y * scale.y, box.center.z * scale.z);
				float[] c = { centre.x, centre.y, centre.z }, half = { Math.Abs(box.size.x * scale.x) / 2, Math.Abs(box.size.y * scale.y) / 2, Math.Abs(box.size.z * scale.z) / 2 };
				float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
				int axis = -1;
				for (int k = 0; k < 3; k++) {
					if (d[k] == 0) {
						if (Math.Abs(o[k] - c[k]) > half[k]) exit = float.NegativeInfinity;
						continue;
					}
					float t1 = (c[k] - half[k] - o[k]) / d[k], t2 = (c[k] + half[k] - o[k]) / d[k];
					if (Math.Min(t1, t2) > enter) { enter = Math.Min(t1, t2); axis = k; }
					exit = Math.Min(exit, Math.Max(t1, t2));
				}
				if (axis < 0 || enter < 0 || enter > exit || enter > maxDistance || enter >= hitInfo.distance) continue;
				float[] n = new float[3];
				n[axis] = d[axis] > 0 ? -1 : 1;
				hitInfo = new RaycastHit { point = origin + direction * enter, normal = new Vector3(n[0], n[1], n[2]), distance = enter };
			}
			return hitInfo.distance < float.PositiveInfinity;
		}
	}
}
