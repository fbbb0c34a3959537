/*
 * Checks where each emitter source places particles and what colour it gives them, by driving
 * frames through the base class and comparing particleCache against hand-traced values. The
 * sources covered are state images and meshes, world and skinned world objects, painted points and
 * projection, plus collisions against a layer mask. Several tests set a 0.2 s lifetime and then
 * run 15 frames (0.3 s), which outlasts that lifetime after the source changes.
 */
using UnityEngine;
using System.Linq;
using ParticlePlayground;
using Xunit;

public class SourceTests : PlaygroundTest {
	/// <summary>
	/// clear has alpha 0, so the state test expects no particle on that pixel.
	/// </summary>
	static readonly Color32 red = new Color32(255, 0, 0, 255), green = new Color32(0, 255, 0, 255), blue = new Color32(0, 0, 255, 255), clear = new Color32(9, 9, 9, 0);
	
	static Mesh Quad(params Vector3[] vertices) {
		// One up normal per vertex keeps the normals array the same length as the vertices.
		return new Mesh { vertices = vertices, normals = vertices.Select(v => Vector3.up).ToArray() };
	}
	
	[Fact]
	public void StateImagePutsParticlesOnItsPixelsInTheirColours() {
		GameObject state = NewObject(new Vector3(10, 0, 0));
		state.transform.rotation = Quaternion.Euler(new Vector3(0, 0, 90));
		PlaygroundParticlesC particles = Emitter(SOURCEC.State, 3, p => p.states.Add(new ParticleStateC { stateTexture = Image(2, red, clear, green, blue), stateTransform = state.transform }));
		Run(2);
		// Pixels fill rows from the bottom. Green at (0,1) gives local (0,1,0), which the 90° z
		// turn makes (-1,0,0), and adding (10,0,0) gives (9,0,0). By the same steps, blue at (1,1)
		// gives (9,1,0).
		Vector3[] expected = { new Vector3(10, 0, 0), new Vector3(9, 0, 0), new Vector3(9, 1, 0) };
		Color32[] colours = { red, green, blue };
		for (int i = 0; i < 3; i++) {
			Near(expected[i], particles.particleCache[i].position);
			Assert.Equal(colours[i], particles.particleCache[i].color);
		}
		// With emission off and no states left, the frame still runs.
		particles.states.Clear();
		particles.emit = false;
		Run(1);
	}
	
	[Fact]
	public void MeshStateTakesColoursAtItsUvsElseTheLifetimeColourAndALocalChildStateIsNotMovedTwice() {
		PlaygroundParticlesC particles = null;
		particles = Emitter(SOURCEC.State, 2, p => {
			p.GetComponent<ParticleSystem>().simulationSpace = ParticleSystemSimulationSpace.Local;
			GameObject state = NewObject(new Vector3(5, 0, 0));
			state.transform.parent = p.transform;
			Mesh mesh = Quad(new Vector3(0, 0, 0), new Vector3(1, 0, 0));
			mesh.uv = new[] { new Vector2(0, 0), new Vector2(1, 0) };
			p.states.Add(new ParticleStateC { stateMesh = mesh, stateTexture = Image(2, red, green), stateTransform = state.transform });
			p.lifetimeColor.SetKeys(new[] { new GradientColorKey(new Color(0, 0, 1), 0) }, new[] { new GradientAlphaKey(1, 0) });
		});
		Run(2);
		// UV (1,0) samples the green pixel, and the expected position is the vertex (1,0,0), not
		// one shifted again by the child's (5,0,0).
		Near(new Vector3(1, 0, 0), particles.particleCache[1].position);
		Assert.Equal(green, particles.particleCache[1].color);
		particles.states[0].stateTexture = null;
		Run(1);
		// Without a texture, the colour falls back to the single blue lifetime key.
		Assert.Equal(blue, particles.particleCache[1].color);
	}
	
	[Fact]
	public void WorldObjectPutsParticlesOnItsVerticesAndFollowsAnotherAssignedObject() {
		GameObject quad = NewObject(new Vector3(0, 5, 0));
		quad.AddComponent<MeshFilter>().sharedMesh = Quad(new Vector3(1, 0, 1), new Vector3(-1, 0, 1), new Vector3(-1, 0, -1), new Vector3(1, 0, -1));
		PlaygroundParticlesC particles = Emitter(SOURCEC.WorldObject, 4, p => {
			p.worldObject.gameObject = quad;
			p.lifetime = 0.2f;
		});
		Run(2);
		// This is vertex 2, (-1,0,-1), plus the object's (0,5,0).
		Near(new Vector3(-1, 5, -1), particles.particleCache[2].position);
		
		quad.GetComponent<MeshFilter>().sharedMesh.vertices = new[] { Vector3.zero, Vector3.zero, Vector3.up, Vector3.zero };
		particles.worldObjectUpdateVertices = true;
		Run(15);
		// With worldObjectUpdateVertices set, the edited vertex 2, (0,1,0), is expected at
		// (0,6,0).
		Near(new Vector3(0, 6, 0), particles.particleCache[2].position);
		
		GameObject other = NewObject(new Vector3(20, 0, 0));
		other.AddComponent<MeshFilter>().sharedMesh = Quad(new Vector3(0, 0, 1), new Vector3(0, 0, 2));
		particles.worldObject.gameObject = other;
		Run(15);
		// With four particles on a two-vertex mesh, particle 2 is expected on vertex 0, which is
		// (0,0,1) plus (20,0,0).
		Near(new Vector3(20, 0, 1), particles.particleCache[2].position);
	}
	
	SkinnedMeshRenderer SkinnedQuad(out Transform movingBone) {
		GameObject skinned = NewObject(Vector3.zero);
		SkinnedMeshRenderer skin = skinned.AddComponent<SkinnedMeshRenderer>();
		skin.sharedMesh = Quad(new Vector3(0, 0, 0), new Vector3(1, 0, 0), new Vector3(0, 1, 0), new Vector3(1, 1, 0));
		// Vertices 0 and 1 follow bone 0, and vertices 2 and 3 follow the returned moving bone,
		// each with full weight. Identity bind poses keep the rest pose equal to the mesh.
		skin.sharedMesh.boneWeights = new[] { 0, 0, 1, 1 }.Select(b => new BoneWeight { boneIndex0 = b, weight0 = 1 }).ToArray();
		skin.sharedMesh.bindposes = new[] { Matrix4x4.TRS(Vector3.zero, Quaternion.identity, Vector3.one), Matrix4x4.TRS(Vector3.zero, Quaternion.identity, Vector3.one) };
		movingBone = NewObject(Vector3.zero).transform;
		skin.bones = new[] { NewObject(Vector3.zero).transform, movingBone };
		return skin;
	}
	
	[Fact]
	public void SkinnedWorldObjectFollowsItsBones() {
		SkinnedMeshRenderer skin = SkinnedQuad(out Transform bone);
		PlaygroundParticlesC particles = Emitter(SOURCEC.SkinnedWorldObject, 4, p => {
			p.skinnedWorldObject.gameObject = skin.gameObject;
			p.lifetime = 0.2f;
		});
		Run(2);
		Near(new Vector3(1, 1, 0), particles.particleCache[3].position);
		bone.rotation = Quaternion.Euler(new Vector3(0, 0, 90));
		Run(15);
		// Turning the moving bone 90° about z takes vertex 3, (1,1,0), to (-1,1,0), while vertex 1
		// on the still bone stays at (1,0,0).
		Near(new Vector3(1, 0, 0), particles.particleCache[1].position);
		Near(new Vector3(-1, 1, 0), particles.particleCache[3].position);
	}
	
	[Fact]
	public void SkinnedDownResolutionSpreadsParticlesAndBonesRefreshAtTheUpdateRate() {
		SkinnedMeshRenderer skin = SkinnedQuad(out Transform bone);
		PlaygroundParticlesC particles = Emitter(SOURCEC.SkinnedWorldObject, 2, p => {
			p.skinnedWorldObject.downResolution = 2;
			p.skinnedWorldObject.gameObject = skin.gameObject;
			p.lifetime = 0.2f;
		});
		Run(2);
		// With downResolution 2, particle 1 is expected on vertex 2, (0,1,0).
		Near(new Vector3(0, 1, 0), particles.particleCache[1].position);
		PlaygroundC.skinnedUpdateRate = 1000;
		// At rate 1000, frames 2 to 16 are expected to keep the old bone pose.
		Time.frameCount = 1;
		bone.rotation = Quaternion.Euler(new Vector3(0, 0, 90));
		Run(15);
		Near(new Vector3(0, 1, 0), particles.particleCache[1].position);
		// From frame 990 the run passes frame 1000, so vertex 2 turns to (-1,0,0).
		Time.frameCount = 990;
		Run(15);
		Near(new Vector3(-1, 0, 0), particles.particleCache[1].position);
	}
	
	[Fact]
	public void PaintedPointsPlaceParticlesInTheirColoursAndFollowTheirParent() {
		GameObject parent = NewObject(Vector3.zero);
		PlaygroundParticlesC particles = Emitter(SOURCEC.Paint, 2, p => {
			p.lifetime = 0.2f;
			p.paint.Paint(new Vector3(1, 0, 0), Vector3.up, parent.transform, red);
			p.paint.Paint(new Vector3(0, 0, 2), Vector3.up, parent.transform, green);
		});
		Run(3);
		Near(new Vector3(0, 0, 2), particles.particleCache[1].position);
		Assert.Equal(green, particles.particleCache[1].color);
		parent.transform.position = new Vector3(0, 5, 0);
		parent.transform.rotation = Quaternion.Euler(new Vector3(0, 90, 0));
		Run(15);
		// The parent's 90° y turn takes (1,0,0) to (0,0,-1) and (0,0,2) to (2,0,0), and each is
		// then raised by (0,5,0).
		Near(new Vector3(0, 5, -1), particles.particleCache[0].position);
		Near(new Vector3(2, 5, 0), particles.particleCache[1].position);
	}
	
	[Fact]
	public void PaintWithoutPointsEndsTheFrameAndAPointWithoutParentStaysPut() {
		PlaygroundParticlesC particles = Emitter(SOURCEC.Paint, 2, p => {});
		Run(3);
		// With no painted points, no particle gets life.
		Assert.All(particles.playgroundCache.life, life => Assert.Equal(0, life));
		particles.paint.Paint(new Vector3(3, 0, 0), Vector3.up, null, red);
		Run(3);
		// A point with a null parent is expected to stay where it was painted.
		Assert.All(particles.particleCache, particle => Near(new Vector3(3, 0, 0), particle.position));
	}
	
	[Fact]
	public void ProjectionPutsParticlesWhereItsRaysHitAndKeepsThemWithoutLiveUpdate() {
		GameObject box = NewObject(Vector3.zero);
		box.AddComponent<BoxCollider>().size = new Vector3(10, 1, 10);
		GameObject projector = NewObject(new Vector3(0, 5, 0));
		projector.transform.rotation = Quaternion.Euler(new Vector3(90, 0, 0));
		PlaygroundParticlesC particles = Emitter(SOURCEC.Projection, 2, p => {
			p.lifetime = 0.2f;
			p.projection.projectionTexture = Image(2, red, green);
			p.projection.projectionTransform = projector.transform;
		});
		Run(2);
		// The projector looks straight down from y 5, so its rays hit the box top at y 0.5, pixel
		// 0 at x 0 and pixel 1 at x 1.
		Near(new Vector3(0, 0.5f, 0), particles.particleCache[0].position);
		Near(new Vector3(1, 0.5f, 0), particles.particleCache[1].position);
		Assert.Equal(green, particles.particleCache[1].color);
		box.transform.position = new Vector3(0, -3, 0);
		Run(15);
		// The box drops to y -3, yet particle 1 is expected to stay at its first hit.
		Near(new Vector3(1, 0.5f, 0), particles.particleCache[1].position);
	}
	
	[Theory]
	[InlineData(0, true)]
	[InlineData(3, false)]
	public void CollisionsBounceParticlesOffCollidersInTheMask(int boxLayer, bool bounces) {
		GameObject box = NewObject(Vector3.zero);
		box.layer = boxLayer;
		box.AddComponent<BoxCollider>().size = new Vector3(4, 1, 4);
		PlaygroundParticlesC particles = Emitter(SOURCEC.Transform, 1, p => {
			p.transform.position = new Vector3(0, 2, 0);
			p.lifetime = 10;
			p.gravity = new Vector3(0, 10, 0);
			p.collision = true;
			// Only layer 0 is in the mask, so the layer-0 case bounces and the layer-3 case does
			// not.
			p.collisionMask.value = 1 << 0;
		});
		float lowest = 2, highestSpeedUp = 0;
		for (int frame = 0; frame < 60; frame++) {
			Run(1);
			lowest = System.Math.Min(lowest, particles.particleCache[0].position.y);
			highestSpeedUp = System.Math.Max(highestSpeedUp, particles.playgroundCache.velocity[0].y);
		}
		// The box top is at y 0.5. A bounce keeps the particle above 0.3 and gives it an upward
		// speed over 2.
		Assert.Equal(bounces, lowest > 0.3f);
		Assert.Equal(bounces, highestSpeedUp > 2);
	}
}
