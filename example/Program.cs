// The start: does Unity's part for one emitter with a Transform source, and prints what it hands to its ParticleSystem.
using UnityEngine;
using System;
using System.Threading;
using ParticlePlayground;

static class Program {
	static void Main() {
		// The manager exists before Start, so Start registers with this instance instead of
		// creating its own.
		new GameObject("Playground Manager").AddComponent<PlaygroundC>().Awake();
		
		GameObject emitter = new GameObject("Emitter");
		ParticleSystem particleSystem = emitter.AddComponent<ParticleSystem>();
		emitter.AddComponent<ParticleSystemRenderer>();
		// Start fetches the ParticleSystem and renderer with GetComponent, so both are added
		// before it runs.
		PlaygroundParticlesC particles = emitter.AddComponent<PlaygroundParticlesC>();
		
		GameObject source = new GameObject("Source");
		source.transform.position = new Vector3(0, 2, 0);
		source.transform.rotation = Quaternion.Euler(new Vector3(0, 0, -90));
		particles.source = SOURCEC.Transform;
		particles.sourceTransform = source.transform;
		// Start reads these values: 10 particles over a 2-second lifetime get births 0.2 s apart,
		// from -2.0 to -1.8, since globalTime is 0 at that point.
		particles.particleCount = 10;
		particles.lifetime = 2;
		particles.applyInitialLocalVelocity = true;
		particles.initialLocalVelocityMin = new Vector3(0, 2, 0);
		particles.initialLocalVelocityMax = new Vector3(0, 3, 0);
		particles.gravity = new Vector3(0, 1, 0);
		particles.Start();
		
		Time.deltaTime = 0.02f;
		// 150 frames at 0.02 s each add about 3 s to globalTime.
		for (int frame = 1; frame <= 150; frame++) {
			Time.frameCount = frame;
			// Each call advances globalTime, then runs the calculations for each active emitter
			// and copies particleCache into its ParticleSystem.
			PlaygroundC.reference.Update();
			while (!particles.isDoneThread) Thread.Sleep(1);
		}
		
		// The buffer matches particleCount; GetParticles returns how many entries it filled.
		ParticleSystem.Particle[] read = new ParticleSystem.Particle[particles.particleCount];
		int count = particleSystem.GetParticles(read);
		Console.WriteLine($"{count} particles from the source at {source.transform.position} after {PlaygroundC.globalTime:F2} s:");
		for (int i = 0; i < count; i++) {
			Console.WriteLine($"  {i}: position {read[i].position}, colour {read[i].color}, size {read[i].size:F2}");
		}
	}
}
