/*
 * Checks that each turbulence type spreads the x velocities of six scattered particles while the
 * constrained y axis stays at zero, and that the None type does not spread them.
 */
using UnityEngine;
using System.Linq;
using System.Threading;
using ParticlePlayground;
using Xunit;

public class TurbulenceTests : PlaygroundTest {
	[Theory]
	[InlineData(TURBULENCETYPE.Simplex, 10, 1, true)]
	[InlineData(TURBULENCETYPE.Simplex, 10, 0, true)]
	[InlineData(TURBULENCETYPE.Perlin, 10, 1, true)]
	[InlineData(TURBULENCETYPE.None, 10, 1, false)]
	public void TurbulencePushesVelocitiesApartAndKeepsConstrainedAxes(TURBULENCETYPE type, float strength, float timeScale, bool pushes) {
		PlaygroundParticlesC particles = Emitter(SOURCEC.Transform, 6, p => {
			p.lifetime = 10;
			p.sourceScatterMin = new Vector3(-3, -3, -3);
			p.sourceScatterMax = new Vector3(3, 3, 3);
			p.turbulenceType = type;
			p.turbulenceStrength = strength;
			p.turbulenceTimeScale = timeScale;
			p.axisConstraints.y = true;
		});
		Run(5);
		Vector3[] velocity = particles.playgroundCache.velocity;
		// Polls for up to a second until all six x velocities differ. For None this times out and
		// returns false.
		bool pushed = SpinWait.SpinUntil(() => velocity.Select(v => v.x).Distinct().Count() == 6, 1000);
		Assert.Equal(pushes, pushed);
		Assert.All(velocity, v => Assert.Equal(0, v.y));
	}
}
