/*
 * Checks script emission and particle events: a script-source emitter is placed by hand through
 * Emit, and a transform-source emitter's death or time events make a target emit or call
 * listeners.
 */
using UnityEngine;
using System.Linq;
using ParticlePlayground;
using Xunit;

public class EventTests : PlaygroundTest {
	[Fact]
	public void ScriptEmitPlacesParticlesThatMoveAndAreNotReborn() {
		PlaygroundParticlesC particles = Emitter(SOURCEC.Script, 3, p => p.lifetime = 0.5f);
		Run(1);
		particles.Emit(new Vector3(1, 0, 0), new Vector3(0, 1, 0), new Color32(255, 0, 0, 255));
		particles.Emit(new Vector3(2, 0, 0), new Vector3(0, 0, 1), new Color32(0, 255, 0, 255));
		Run(10);
		// Ten steps of 0.02 s at speed 1 move each emitted particle 0.2 along its velocity, while
		// the unused third particle stays parked.
		Near(new Vector3(1, 0.2f, 0), particles.particleCache[0].position, 0.03f);
		Near(new Vector3(2, 0, 0.2f), particles.particleCache[1].position, 0.03f);
		Assert.Equal(new Color32(0, 255, 0, 255), particles.particleCache[1].color);
		Near(PlaygroundC.initialTargetPosition, particles.particleCache[2].position);
		Run(20);
		// 30 steps is 0.6 s, past the 0.5 s lifetime, and script particles are not reborn, so all
		// of them are parked again.
		Assert.All(particles.particleCache, particle => Near(PlaygroundC.initialTargetPosition, particle.position));
	}
	
	[Fact]
	public void DeathEventMakesTheTargetEmitWhereTheParticleDied() {
		PlaygroundParticlesC target = Emitter(SOURCEC.Script, 4, p => {});
		Emitter(SOURCEC.Transform, 1, p => {
			p.transform.position = new Vector3(5, 0, 0);
			p.lifetime = 0.2f;
			p.events.Add(new PlaygroundEventC { eventType = EVENTTYPEC.Death, target = target });
		});
		Run(15);
		Assert.Contains(target.playgroundCache.rebirth, emitted => emitted);
		Near(new Vector3(5, 0, 0), target.particleCache[0].position);
	}
	
	[Fact]
	public void TimeEventCallsOnlyItsListenersOncePerInterval() {
		PlaygroundParticlesC target = Emitter(SOURCEC.Script, 4, p => {});
		PlaygroundEventC timeEvent = new PlaygroundEventC { eventType = EVENTTYPEC.Time, eventTime = 0.5f, broadcastType = EVENTBROADCASTC.EventListeners, target = target };
		int calls = 0;
		timeEvent.particleEvent += (position, velocity, color) => calls++;
		Emitter(SOURCEC.Transform, 1, p => p.events.Add(timeEvent));
		Run(60);
		// 60 steps is 1.2 s, so the 0.5 s interval passes twice; the listener-only broadcast never
		// makes the target emit.
		Assert.Equal(2, calls);
		Assert.DoesNotContain(target.playgroundCache.rebirth, emitted => emitted);
	}
}
