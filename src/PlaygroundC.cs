using UnityEngine;
using System;
using System.Collections.Generic;
using System.Threading;

namespace ParticlePlayground {
	/// <summary>The manager: keeps the global clock and manipulators and drives every registered emitter each frame.</summary>
	public class PlaygroundC : MonoBehaviour {
		
		public static PlaygroundC reference;
		public static float globalTime;
		// Skinned meshes refresh their vertices and bones every this many frames.
		public static int skinnedUpdateRate = 1;
		// Where particles that are not alive are parked.
		public static Vector3 initialTargetPosition = new Vector3(0, -1000, 0);
		
		public List<PlaygroundParticlesC> particleSystems = new List<PlaygroundParticlesC>();
		public List<ManipulatorObjectC> manipulators = new List<ManipulatorObjectC>();
		
		public void Awake() {
			reference = this;
		}
		
		public static void RunAsync(Action action) {
			ThreadPool.QueueUserWorkItem(_ => action());
		}
		
		public void Update() {
			globalTime += Time.deltaTime;
			for (int i = 0; i < manipulators.Count; i++) {
				manipulators[i].Update();
			}
			for (int i = 0; i < particleSystems.Count; i++) {
				PlaygroundParticlesC particles = particleSystems[i];
				if (particles.queueEmissionHalt) {
					particles.queueEmissionHalt = false;
					particles.particleSystemGameObject.SetActive(false);
				}
				if (particles.enabled && particles.particleSystemGameObject.activeSelf) {
					PlaygroundParticlesC.ThreadedCalculations(particles);
					particles.shurikenParticleSystem.SetParticles(particles.particleCache, particles.particleCache.Length);
				} else {
					particles.cameFromNonCalculatedFrame = true;
				}
			}
		}
	}
}
