// A plain stand-in for the Unity engine (not Unity's code): objects, components, a transform
// hierarchy and the frame clock, with only the members that the project and its example call.
using System.Collections.Generic;
using System.Threading;

namespace UnityEngine {
	public class Object {
		static int nextId;
		readonly int instanceId = Interlocked.Increment(ref nextId);
		public string name;
		
		public int GetInstanceID() { return instanceId; }
	}
	
	public class Component : Object {
		public GameObject gameObject;
		public Transform transform { get { return gameObject.transform; } }
		
		public T GetComponent<T>() where T : Component { return gameObject.GetComponent<T>(); }
	}
	
	public class Behaviour : Component {
		public bool enabled = true;
	}
	
	public class MonoBehaviour : Behaviour {}
	
	public class GameObject : Object {
		readonly List<Component> components = new List<Component>();
		public int layer;
		public Transform transform;
		public bool activeSelf { get; private set; } = true;
		
		public GameObject(string name) {
			this.name = name;
			transform = AddComponent<Transform>();
		}
		
		/// <summary>
		/// Only stores the flag; Unity also runs OnEnable or OnDisable on the components.
		/// </summary>
		public void SetActive(bool value) { activeSelf = value; }
		
		public T AddComponent<T>() where T : Component, new() {
			T component = new T { gameObject = this };
			components.Add(component);
			return component;
		}
		
		public T GetComponent<T>() where T : Component {
			foreach (Component component in components) {
				if (component is T found) return found;
			}
			return null;
		}
	}
	
	public class Transform : Component {
		public Vector3 localPosition = Vector3.zero;
		public Quaternion localRotation = Quaternion.identity;
		public Vector3 localScale = Vector3.one;
		/// <summary>
		/// Assigning parent here keeps the local values, so the world position moves; Unity's
		/// parent setter keeps the world position instead.
		/// </summary>
		public Transform parent;
		
		public Matrix4x4 localToWorldMatrix {
			get {
				Matrix4x4 local = Matrix4x4.TRS(localPosition, localRotation, localScale);
				return parent == null ? local : parent.localToWorldMatrix * local;
			}
		}
		
		public Vector3 position {
			get { return parent == null ? localPosition : parent.localToWorldMatrix.MultiplyPoint3x4(localPosition); }
			set { localPosition = parent == null ? value : parent.InverseTransformPoint(value); }
		}
		
		public Quaternion rotation {
			get { return parent == null ? localRotation : parent.rotation * localRotation; }
			set { localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value; }
		}
		
		public Vector3 forward { get { return rotation * Vector3.forward; } }
		
		public Vector3 TransformDirection(Vector3 direction) { return rotation * direction; }
		
		public Vector3 InverseTransformPoint(Vector3 point) {
			if (parent != null) point = parent.InverseTransformPoint(point);
			Vector3 p = Quaternion.Inverse(localRotation) * (point - localPosition);
			return new Vector3(p.x / localScale.x, p.y / localScale.y, p.z / localScale.z);
		}
	}
	
	public static class Time {
		/// <summary>
		/// Plain fields set from outside; in Unity they are read-only and advanced by the engine.
		/// </summary>
		public static float deltaTime;
		public static int frameCount;
	}
}
