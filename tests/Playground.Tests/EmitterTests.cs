/*
 * Checks PlaygroundParticlesC emitters built by the shared helpers from a source, a particle count
 * and a settings callback. Each test runs some steps and then reads the particle cache, the
 * playground cache or the transform, and its expected numbers take one step as 0.02 seconds.
 */
using UnityEngine;
using System.Linq;
using ParticlePlayground;
using Xunit;

public class EmitterTests : PlaygroundTest {
	[Fact]
	public void TransformSourceEmitsAlongItsRotationAndRebirthsThere() {
		GameObject source = NewObject(new Vector3(1, 2, 3));
		// Turning -90 degrees about z takes local velocity (0, 1, 0) to world (1, 0, 0), so
		// particles leave (1, 2, 3) along +x only.
		source.transform.rotation = Quaternion.Euler(new Vector3(0, 0, -90));
		PlaygroundParticlesC particles = Emitter(SOURCEC.Transform, 4, p => {
			p.sourceTransform = source.transform;
			p.applyInitialLocalVelocity = true;
			p.initialLocalVelocityMin = p.initialLocalVelocityMax = new Vector3(0, 1, 0);
		});
		Run(80);
		ParticleSystem.Particle[] read = new ParticleSystem.Particle[4];
		Assert.Equal(4, particles.shurikenParticleSystem.GetParticles(read));
		foreach (ParticleSystem.Particle particle in read) {
			Near(new Vector3(particle.position.x, 2, 3), particle.position);
			Assert.InRange(particle.position.x, 1f, 2.05f);
		}
		Assert.All(particles.playgroundCache.birth, birth => Assert.True(birth > 0));
		Near(new Vector3(1, 0, 0), particles.playgroundCache.velocity[0]);
	}
	
	[Fact]
	public void LifetimeSizeAndColourFollowTheCurveAndGradient() {
		PlaygroundParticlesC particles = Emitter(SOURCEC.Transform, 5, p => {
			p.applyLifetimeSize = true;
			p.lifetimeSize = new AnimationCurve(new Keyframe(0, 1), new Keyframe(1, 3));
			p.colorSource = COLORSOURCEC.LifetimeColor;
			p.lifetimeColor.SetKeys(new[] { new GradientColorKey(new Color(0, 0, 0), 0), new GradientColorKey(new Color(1, 0, 0), 1) }, new[] { new GradientAlphaKey(1, 0) });
		});
		Run(30);
		for (int i = 0; i < 5; i++) {
			float age = particles.playgroundCache.life[i] / particles.lifetime;
			// The stub curve runs linearly from 1 to 3, so size is 1 + 2 * age, with 0.03 of the
			// lifetime of lag allowed; at age 0.5, size lies in [1.94, 2] and red in [119.85,
			// 128.5].
			Assert.InRange(particles.particleCache[i].size, 1 + 2 * (age - 0.03f), 1 + 2 * age);
			Assert.InRange(particles.particleCache[i].color.r, 255 * (age - 0.03f), 255 * age + 1);
			Assert.Equal(0, particles.particleCache[i].color.g);
		}
	}
	
	[Fact]
	public void NonLoopingEmitterDisablesWhenDoneAndRestartsThroughStart() {
		PlaygroundParticlesC particles = Emitter(SOURCEC.Transform, 4, p => {
			p.loop = false;
			p.disableOnDone = true;
			p.lifetime = 0.5f;
		});
		Run(20);
		Assert.True(particles.gameObject.activeSelf);
		Run(60);
		Assert.False(particles.gameObject.activeSelf);
		Assert.All(particles.particleCache, particle => Near(PlaygroundC.initialTargetPosition, particle.position));
		
		particles.gameObject.SetActive(true);
		Run(1);
		// One step after reactivation, the simulation start must equal the current global time.
		Assert.Equal(PlaygroundC.globalTime, particles.simulationStarted);
		Assert.False(particles.cameFromNonCalculatedFrame);
		Run(2);
		Assert.All(particles.particleCache, particle => Near(Vector3.zero, particle.position));
	}
	
	[Fact]
	public void GravityDampingAndAxisConstraintMoveAParticle() {
		PlaygroundParticlesC particles = Emitter(SOURCEC.Transform, 1, p => {
			p.lifetime = 10;
			p.applyInitialLocalVelocity = true;
			p.initialLocalVelocityMin = p.initialLocalVelocityMax = new Vector3(2, 0, 1);
			p.gravity = new Vector3(0, 10, 0);
			p.damping = 0.5f;
			p.axisConstraints.x = true;
		});
		// After two steps the velocity is still the initial one; the next step is the first that
		// the forces change.
		Run(2);
		Near(new Vector3(2, 0, 1), particles.playgroundCache.velocity[0]);
		Run(1);
		// Gravity lowers the velocity by gravity * t, damping then keeps (1 - damping * t) of it, and x is held at zero.
		Vector3 velocity = new Vector3(0, -10 * 0.02f * 0.99f, 0.99f);
		Near(velocity, particles.playgroundCache.velocity[0], 1e-4f);
		// This is one step of the new velocity from the origin: (0, -0.198, 0.99) * 0.02 = (0,
		// -0.00396, 0.0198).
		Near(velocity * 0.02f, particles.particleCache[0].position, 1e-4f);
	}
	
	[Fact]
	public void MaskedParticlesFadeOutAndTheRestFadeIn() {
		PlaygroundParticlesC particles = Emitter(SOURCEC.Transform, 4, p => p.particleMaskTime = 1);
		// 25 steps of 0.02 s are half the mask time of 1, so the fade is about halfway.
		Run(25);
		Assert.InRange(particles.playgroundCache.maskAlpha[3], 0.45f, 0.55f);
		Run(35);
		// Mask 2 fades particles 0 and 1 out and leaves particle 2 at full alpha, as the checks
		// below show.
		particles.particleMask = 2;
		Run(25);
		Assert.InRange(particles.playgroundCache.maskAlpha[0], 0.45f, 0.55f);
		Assert.InRange(particles.particleCache[0].color.a, 114, 140);
		Assert.Equal(1, particles.playgroundCache.maskAlpha[2]);
		// 55 steps since masking is 1.1 s, past the mask time, so particle 1 ends with no size or
		// alpha.
		Run(30);
		Assert.True(particles.playgroundCache.isMasked[1]);
		Assert.Equal(0, particles.particleCache[1].size);
		Assert.Equal(0, particles.particleCache[1].color.a);
		Assert.Equal(255, particles.particleCache[2].color.a);
	}
	
	[Theory]
	[InlineData(OVERFLOWMODEC.World, 1, 0, 2)]
	[InlineData(OVERFLOWMODEC.SourceTransform, 5, 0, 0)]
	[InlineData(OVERFLOWMODEC.SourcePoint, 5, 0, 0)]
	public void OverflowOffsetPlacesTheNthParticle(OVERFLOWMODEC mode, float x, float y, float z) {
		GameObject source = NewObject(new Vector3(1, 0, 0));
		source.transform.rotation = Quaternion.Euler(new Vector3(0, 90, 0));
		source.transform.localScale = new Vector3(2, 2, 2);
		PlaygroundParticlesC particles = Emitter(SOURCEC.Transform, 3, p => {
			p.sourceTransform = source.transform;
			p.overflowOffset = new Vector3(0, 0, 1);
			p.overflowMode = mode;
		});
		Run(2);
		Near(new Vector3(x, y, z), particles.particleCache[2].position);
	}
	
	[Theory]
	[InlineData(true, 11)]
	[InlineData(false, 1)]
	public void EmitterLockHoldsPositionRotationAndScale(bool local, float x) {
		GameObject parent = NewObject(new Vector3(10, 0, 0));
		PlaygroundParticlesC particles = Emitter(SOURCEC.Transform, 1, p => {
			p.transform.parent = parent.transform;
			p.applyLockPosition = p.applyLockRotation = p.applyLockScale = true;
			p.lockPositionIsLocal = p.lockRotationIsLocal = local;
			p.lockPosition = new Vector3(1, 0, 0);
			p.lockRotation = new Vector3(0, 90, 0);
			p.lockScale = new Vector3(2, 2, 2);
		});
		Run(1);
		// With the parent at (10, 0, 0), a local lock of (1, 0, 0) lands at 11 and a world lock
		// lands at 1; the 90 degree y lock turns forward to +x either way.
		Near(new Vector3(x, 0, 0), particles.transform.position);
		Near(new Vector3(1, 0, 0), particles.transform.rotation * Vector3.forward);
		Near(new Vector3(2, 2, 2), particles.transform.localScale);
	}
}
