/*
 * Checks manipulators on a one-particle emitter. Manipulator puts a strength-5 manipulator of a
 * given type and size on a new object, and EmitterWith gives the emitter a fixed initial velocity,
 * a lifetime of 10 unless one is passed, and that manipulator.
 */
using UnityEngine;
using ParticlePlayground;
using Xunit;

public class ManipulatorTests : PlaygroundTest {
	ManipulatorObjectC Manipulator(MANIPULATORTYPEC type, Vector3 position, float size) {
		return new ManipulatorObjectC { type = type, size = size, strength = 5, transform = new PlaygroundTransformC { transform = NewObject(position).transform } };
	}
	
	PlaygroundParticlesC EmitterWith(ManipulatorObjectC manipulator, Vector3 velocity, float lifetime = 10) {
		return Emitter(SOURCEC.Transform, 1, p => {
			p.lifetime = lifetime;
			p.applyInitialLocalVelocity = true;
			p.initialLocalVelocityMin = p.initialLocalVelocityMax = velocity;
			p.manipulators.Add(manipulator);
		});
	}
	
	[Fact]
	public void LocalAttractorPullsAndGlobalOneOnAnotherLayerLeavesParticlesAlone() {
		PlaygroundParticlesC particles = EmitterWith(Manipulator(MANIPULATORTYPEC.Attractor, new Vector3(3, 0, 0), 10), Vector3.zero);
		ManipulatorObjectC global = Manipulator(MANIPULATORTYPEC.Attractor, new Vector3(-3, 0, 0), 10);
		global.affects.value = 1 << 5;
		PlaygroundC.reference.manipulators.Add(global);
		// Strength 5 at distance 3 gives about 5 / 3 * 0.02 = 0.033 per step, so ten steps make
		// about 0.33.
		Run(12);
		// Ten steps of strength / distance * t toward the local attractor.
		Assert.InRange(particles.playgroundCache.velocity[0].x, 0.3f, 0.35f);
		// The global attractor's mask holds only layer 5, and it reports that it affects nothing
		// here.
		Assert.False(global.willAffect);
	}
	
	[Fact]
	public void RepellentPushesParticlesAway() {
		PlaygroundParticlesC particles = EmitterWith(Manipulator(MANIPULATORTYPEC.Repellent, new Vector3(3, 0, 0), 10), Vector3.zero);
		Run(12);
		Assert.InRange(particles.playgroundCache.velocity[0].x, -0.35f, -0.3f);
	}
	
	[Fact]
	public void ColourPropertyHoldsAfterTheParticleLeavesItsRange() {
		ManipulatorObjectC manipulator = Manipulator(MANIPULATORTYPEC.Property, Vector3.zero, 0.5f);
		manipulator.property.color = new Color(1, 0, 0);
		PlaygroundParticlesC particles = EmitterWith(manipulator, new Vector3(2, 0, 0));
		Run(30);
		// At speed 2 the particle is past the 0.5 radius after 30 steps, yet it keeps the red that
		// the property gave it.
		Assert.True(particles.particleCache[0].position.x > 0.5f);
		Assert.Equal(new Color32(255, 0, 0, 255), particles.particleCache[0].color);
	}
	
	[Fact]
	public void SizePropertySetsTheSize() {
		ManipulatorObjectC manipulator = Manipulator(MANIPULATORTYPEC.Property, Vector3.zero, 1);
		manipulator.property.type = MANIPULATORPROPERTYTYPEC.Size;
		manipulator.property.size = 3;
		PlaygroundParticlesC particles = EmitterWith(manipulator, Vector3.zero);
		Run(4);
		Assert.Equal(3, particles.particleCache[0].size);
	}
	
	[Fact]
	public void TargetPropertyPullsTheParticleToItsTarget() {
		ManipulatorObjectC manipulator = Manipulator(MANIPULATORTYPEC.Property, Vector3.zero, 100);
		manipulator.property.type = MANIPULATORPROPERTYTYPEC.Target;
		manipulator.property.targets.Add(new PlaygroundTransformC { transform = NewObject(new Vector3(0, 5, 0)).transform });
		PlaygroundParticlesC particles = EmitterWith(manipulator, Vector3.zero);
		Run(60);
		// The size of 100 keeps the particle in range while the property draws it to the target at
		// (0, 5, 0).
		Near(new Vector3(0, 5, 0), particles.particleCache[0].position, 0.05f);
	}
	
	[Fact]
	public void DeathPropertyParksTheParticleUntilItsNaturalEnd() {
		ManipulatorObjectC manipulator = Manipulator(MANIPULATORTYPEC.Property, Vector3.zero, 1);
		manipulator.property.type = MANIPULATORPROPERTYTYPEC.Death;
		PlaygroundParticlesC particles = EmitterWith(manipulator, Vector3.zero, 0.5f);
		Run(3);
		float death = particles.playgroundCache.death[0];
		// The death property does not end the particle at once: its death time stays at birth plus
		// the 0.5 s lifetime while it is parked.
		Assert.Equal(particles.playgroundCache.birth[0] + 0.5f, death);
		Assert.True(death > PlaygroundC.globalTime);
		Near(PlaygroundC.initialTargetPosition, particles.particleCache[0].position);
		Run(25);
		// 28 steps is 0.56 s, past the death time, so the particle has been reborn.
		Assert.True(particles.playgroundCache.birth[0] >= death);
	}
}
