using UnityEngine;
using System;
using System.Collections.Generic;

namespace ParticlePlayground {
	public enum MANIPULATORTYPEC { Attractor, Repellent, Property }
	
	public enum MANIPULATORPROPERTYTYPEC { Color, LerpColor, Size, Target, Death }
	
	/// <summary>A copy of a scene transform that the worker thread can read: its position, and its position local to an emitter.</summary>
	[Serializable]
	public class PlaygroundTransformC {
		public Transform transform;
		public Vector3 position, localPosition;
		
		public void Update() {
			if (transform != null) position = transform.position;
		}
		
		public void SetLocalPosition(Transform emitter) {
			localPosition = emitter.InverseTransformPoint(position);
		}
	}
	
	/// <summary>What a property manipulator sets on the particles within its range.</summary>
	[Serializable]
	public class ManipulatorPropertyC {
		public MANIPULATORPROPERTYTYPEC type = MANIPULATORPROPERTYTYPEC.Color;
		public Color color = Color.white;
		// Colour properties keep the particle's lifetime alpha.
		public bool keepColorAlphas;
		public float size = 1;
		public List<PlaygroundTransformC> targets = new List<PlaygroundTransformC>();
	}
	
	/// <summary>Attracts, repels or changes a property of the particles within its size.</summary>
	[Serializable]
	public class ManipulatorObjectC {
		public MANIPULATORTYPEC type = MANIPULATORTYPEC.Attractor;
		public ManipulatorPropertyC property = new ManipulatorPropertyC();
		public PlaygroundTransformC transform = new PlaygroundTransformC();
		// The layers of the emitters that a global manipulator affects.
		public LayerMask affects = new LayerMask { value = -1 };
		public float size = 1;
		public float strength = 1;
		public float strengthDistanceEffect = 1;
		public bool willAffect = true;
		
		/// <summary>Refreshes the copies of the transform and the targets on the main thread.</summary>
		public void Update() {
			transform.Update();
			for (int i = 0; i < property.targets.Count; i++) {
				property.targets[i].Update();
			}
		}
		
		public void SetLocalTargetsPosition(Transform emitter) {
			for (int i = 0; i < property.targets.Count; i++) {
				property.targets[i].SetLocalPosition(emitter);
			}
		}
	}
}
