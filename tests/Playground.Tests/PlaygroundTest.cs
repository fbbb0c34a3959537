/*
 * Does the host's side for each test: it resets the static manager state, builds emitters on new
 * objects and starts them, and runs a frame loop that calls the manager's Update and then waits
 * for every particle system's pass to finish. Test parallelization is off for the assembly because
 * these statics are shared between tests.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ParticlePlayground;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Does the host's part for each test: a fresh manager and clock, emitters started as Unity starts them, and frames at 50 a second.</summary>
public abstract class PlaygroundTest : IDisposable {
	readonly List<GameObject> created = new List<GameObject>();
	
	/// <summary>
	/// Statics outlive a test, so each test starts with no manager, the clock at 0, skinned bones
	/// refreshed every frame and 0.02 s frames.
	/// </summary>
	protected PlaygroundTest() {
		PlaygroundC.reference = null;
		PlaygroundC.globalTime = 0;
		PlaygroundC.skinnedUpdateRate = 1;
		Time.deltaTime = 0.02f;
	}
	
	// Colliders stay in the scene, so the objects of a test are deactivated after it.
	public void Dispose() {
		foreach (GameObject gameObject in created) gameObject.SetActive(false);
	}
	
	protected GameObject NewObject(Vector3 position) {
		GameObject gameObject = new GameObject("Object");
		gameObject.transform.position = position;
		created.Add(gameObject);
		return gameObject;
	}
	
	/// <summary>
	/// setup runs before Start, so its settings are in place when the emitter starts.
	/// </summary>
	protected PlaygroundParticlesC Emitter(SOURCEC source, int particleCount, Action<PlaygroundParticlesC> setup) {
		GameObject gameObject = NewObject(Vector3.zero);
		gameObject.AddComponent<ParticleSystem>();
		gameObject.AddComponent<ParticleSystemRenderer>();
		PlaygroundParticlesC particles = gameObject.AddComponent<PlaygroundParticlesC>();
		particles.source = source;
		particles.particleCount = particleCount;
		particles.sourceTransform = gameObject.transform;
		setup(particles);
		particles.Start();
		return particles;
	}
	
	protected static void Run(int frames) {
		for (int frame = 0; frame < frames; frame++) {
			Time.frameCount++;
			PlaygroundC.reference.Update();
			// Waits up to 5000 ms for every system's isDoneThread, and a timeout fails the test.
			Assert.True(SpinWait.SpinUntil(() => PlaygroundC.reference.particleSystems.All(p => p.isDoneThread), 5000), "the pass did not finish");
		}
	}
	
	protected static Texture2D Image(int width, params Color32[] pixels) {
		// Height is pixels.Length / width, so four pixels at width 2 give a 2x2 image.
		Texture2D image = new Texture2D(width, pixels.Length / width);
		image.SetPixels32(pixels);
		return image;
	}
	
	protected static void Near(Vector3 expected, Vector3 actual, float tolerance = 1e-3f) {
		Assert.True(Vector3.Distance(expected, actual) <= tolerance, $"expected {expected}, got {actual}");
	}
}
