// A plain stand-in for the Unity engine (not Unity's code): a particle system that keeps the
// particles handed to it, with no rendering, and only the members that the project and its example call.
using System;

namespace UnityEngine {
	public enum ParticleSystemSimulationSpace { Local, World }
	
	public enum ParticleSystemRenderMode { Billboard, Stretch }
	
	public struct LayerMask {
		public int value;
	}
	
	public class ParticleSystem : Component {
		public struct Particle {
			public Vector3 position;
			public Vector3 velocity;
			public Color32 color;
			public float size;
			public float rotation;
			public float lifetime;
		}
		
		Particle[] particles = new Particle[0];
		public ParticleSystemSimulationSpace simulationSpace = ParticleSystemSimulationSpace.World;
		
		public void SetParticles(Particle[] particles, int size) {
			Particle[] copy = new Particle[size];
			Array.Copy(particles, copy, size);
			this.particles = copy;
		}
		
		public int GetParticles(Particle[] particles) {
			int count = Math.Min(particles.Length, this.particles.Length);
			Array.Copy(this.particles, particles, count);
			return count;
		}
	}
	
	public class ParticleSystemRenderer : Component {
		public ParticleSystemRenderMode renderMode;
	}
}
