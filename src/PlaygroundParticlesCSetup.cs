/*
 * Declares the emitter's settings and runtime state, with its setup and per-particle helpers.
 * Start must run before anything touches the caches: it fetches the components, sizes
 * particleCache and playgroundCache to particleCount, draws each particle's fixed random values,
 * spreads their births, and registers the emitter with the manager whose Update drives it.
 * Rebirth, CalculateManipulator and Collisions work on playgroundCache by particle index. Emit,
 * which PlaygroundEventC.Send calls, recycles particles in turn under locker. SendEvent forwards
 * one particle's state to the matching events.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

namespace ParticlePlayground {
	public partial class PlaygroundParticlesC : MonoBehaviour {
		
		// Source
		public SOURCEC source = SOURCEC.Transform;
		public bool emit = true;
		/// <summary>
		/// Only Start reads this to size the caches, so changing it later leaves the arrays at
		/// their old length until Start runs again.
		/// </summary>
		public int particleCount = 100;
		public Transform sourceTransform;
		public List<ParticleStateC> states = new List<ParticleStateC>();
		public int activeState;
		public WorldObject worldObject = new WorldObject();
		public SkinnedWorldObject skinnedWorldObject = new SkinnedWorldObject();
		public bool worldObjectUpdateVertices;
		public bool worldObjectUpdateNormals;
		public PaintObjectC paint = new PaintObjectC();
		public ParticleProjectionC projection = new ParticleProjectionC();
		public Vector3 overflowOffset;
		public OVERFLOWMODEC overflowMode = OVERFLOWMODEC.SourceTransform;
		/// <summary>
		/// Start draws each axis of every particle's scatterPosition independently within this box.
		/// </summary>
		public Vector3 sourceScatterMin, sourceScatterMax;
		
		// Lifetime, size, rotation and colour
		public float lifetime = 1;
		public bool loop = true;
		public bool disableOnDone;
		public float sizeMin = 1, sizeMax = 1;
		public float scale = 1;
		public bool applyLifetimeSize;
		public AnimationCurve lifetimeSize = new AnimationCurve(new Keyframe(0, 1), new Keyframe(1, 1));
		public float initialRotationMin, initialRotationMax;
		public float rotationSpeedMin, rotationSpeedMax;
		public bool rotateTowardsDirection;
		public Vector3 rotationNormal = Vector3.forward;
		public COLORSOURCEC colorSource = COLORSOURCEC.Source;
		public Gradient lifetimeColor = new Gradient();
		/// <summary>
		/// Start and Rebirth pick an index into this list with Next(Count); an empty list gives
		/// index 0.
		/// </summary>
		public List<PlaygroundGradientC> lifetimeColors = new List<PlaygroundGradientC>();
		public bool sourceUsesLifetimeAlpha;
		public int particleMask;
		public float particleMaskTime;
		
		// Motion
		public float particleTimescale = 1;
		public bool applyInitialLocalVelocity;
		public Vector3 initialLocalVelocityMin, initialLocalVelocityMax;
		public Vector3 gravity;
		public float maxVelocity = 100;
		public float damping;
		public PlaygroundAxisConstraintsC axisConstraints = new PlaygroundAxisConstraintsC();
		public bool applyLifetimeVelocity;
		public Vector3AnimationCurveC lifetimeVelocity = new Vector3AnimationCurveC();
		public bool applyVelocityBending;
		public VELOCITYBENDINGTYPEC velocityBendingType = VELOCITYBENDINGTYPEC.Normalized;
		public Vector3 velocityBending;
		public bool calculateDeltaMovement;
		public float deltaMovementStrength = 1;
		public bool applyLocalSpaceMovementCompensation = true;
		public bool applyMovementCompensationLifetimeStrength;
		public AnimationCurve movementCompensationLifetimeStrength = new AnimationCurve(new Keyframe(0, 1), new Keyframe(1, 1));
		public bool onlySourcePositioning;
		public bool syncPositionsOnMainThread;
		public bool applyLifetimeStretching;
		public float stretchSpeed = 1;
		public AnimationCurve stretchLifetime = new AnimationCurve(new Keyframe(0, 1), new Keyframe(1, 1));
		
		// Emitter lock
		public bool applyLockPosition, lockPositionIsLocal;
		public Vector3 lockPosition;
		public bool applyLockRotation, lockRotationIsLocal;
		public Vector3 lockRotation;
		public bool applyLockScale;
		public Vector3 lockScale = Vector3.one;
		
		// Manipulators, events, collisions and turbulence
		public List<ManipulatorObjectC> manipulators = new List<ManipulatorObjectC>();
		public List<PlaygroundEventC> events = new List<PlaygroundEventC>();
		public List<PlaygroundParticlesC> eventControlledBy = new List<PlaygroundParticlesC>();
		public bool collision;
		/// <summary>
		/// A value of -1 sets every layer bit, so collisions test all layers.
		/// </summary>
		public LayerMask collisionMask = new LayerMask { value = -1 };
		/// <summary>
		/// Collisions multiplies the reflected velocity by this, so 0.5 halves the speed after each
		/// bounce.
		/// </summary>
		public float bounciness = 0.5f;
		public TURBULENCETYPE turbulenceType = TURBULENCETYPE.None;
		public float turbulenceStrength;
		public float turbulenceScale = 1;
		public float turbulenceTimeScale = 1;
		public bool turbulenceApplyLifetimeStrength;
		public AnimationCurve turbulenceLifetimeStrength = new AnimationCurve(new Keyframe(0, 1), new Keyframe(1, 1));
		public SimplexNoise turbulenceSimplex;
		
		// Runtime state
		public ParticleSystem shurikenParticleSystem;
		public ParticleSystemRenderer particleSystemRenderer2;
		public Transform particleSystemTransform;
		public GameObject particleSystemGameObject;
		public ParticleSystem.Particle[] particleCache = new ParticleSystem.Particle[0];
		public PlaygroundCache playgroundCache = new PlaygroundCache(0);
		public System.Random internalRandom02 = new System.Random();
		/// <summary>
		/// Emit holds this lock while it advances scriptedEmissionIndex and rewrites that particle.
		/// </summary>
		public readonly object locker = new object();
		public bool isDoneThread = true;
		public bool cameFromNonCalculatedFrame;
		public bool cameFromNonEmissionFrame = true;
		public bool renderModeStretch;
		public float localDeltaTime, lastTimeUpdated, simulationStarted;
		public bool loopExceeded, queueEmissionHalt;
		public int loopExceededOnParticle = -1;
		/// <summary>
		/// This is the next particle Emit reuses; it cycles from 0 to particleCount - 1.
		/// </summary>
		int scriptedEmissionIndex;
		
		/// <summary>Takes the components, sizes the caches, draws each particle's settings and registers with the manager.</summary>
		public void Start() {
			particleSystemGameObject = gameObject;
			particleSystemTransform = transform;
			shurikenParticleSystem = GetComponent<ParticleSystem>();
			particleSystemRenderer2 = GetComponent<ParticleSystemRenderer>();
			
			particleCache = new ParticleSystem.Particle[particleCount];
			playgroundCache = new PlaygroundCache(particleCount);
			for (int i = 0; i < particleCount; i++) {
				// RandomRange draws uniformly from [min, max); when min equals max, every particle
				// gets that value.
				playgroundCache.initialSize[i] = RandomRange(internalRandom02, sizeMin, sizeMax);
				playgroundCache.initialRotation[i] = playgroundCache.rotation[i] = RandomRange(internalRandom02, initialRotationMin, initialRotationMax);
				playgroundCache.rotationSpeed[i] = RandomRange(internalRandom02, rotationSpeedMin, rotationSpeedMax);
				playgroundCache.scatterPosition[i] = RandomRange(internalRandom02, sourceScatterMin, sourceScatterMax);
				playgroundCache.initialLocalVelocity[i] = RandomRange(internalRandom02, initialLocalVelocityMin, initialLocalVelocityMax);
				// Births are spread evenly over the lifetime just past, so the emitter is in full flow at once.
				playgroundCache.birth[i] = PlaygroundC.globalTime - lifetime + lifetime * i / particleCount;
				playgroundCache.lifetimeColorId[i] = internalRandom02.Next(lifetimeColors.Count);
				// Script particles live only once emitted.
				playgroundCache.rebirth[i] = source != SOURCEC.Script;
			}
			
			// Both clocks start at the current global time, so a restart measures from now.
			lastTimeUpdated = simulationStarted = PlaygroundC.globalTime;
			loopExceeded = queueEmissionHalt = false;
			loopExceededOnParticle = -1;
			cameFromNonEmissionFrame = true;
			
			// A manager is created if none exists, so an emitter can start on its own.
			if (PlaygroundC.reference == null) {
				new GameObject("Playground Manager").AddComponent<PlaygroundC>().Awake();
			}
			// The Contains check stops a second Start from registering the emitter twice, which
			// would make the manager run it twice per frame.
			if (!PlaygroundC.reference.particleSystems.Contains(this)) {
				PlaygroundC.reference.particleSystems.Add(this);
			}
		}
		
		/// <summary>Starts a new life for particle p at its target; random draws what is drawn afresh each life.</summary>
		public static void Rebirth(PlaygroundParticlesC playgroundParticles, int p, System.Random random) {
			PlaygroundCache cache = playgroundParticles.playgroundCache;
			cache.birth[p] = PlaygroundC.globalTime;
			cache.life[p] = 0;
			// All three positions start at the target, so the first collision ray starts there and
			// not where the previous life ended.
			cache.position[p] = cache.previousParticlePosition[p] = cache.collisionParticlePosition[p] = cache.targetPosition[p];
			// The velocity takes targetDirection only when initial local velocity is on; otherwise
			// it is zero.
			cache.velocity[p] = playgroundParticles.applyInitialLocalVelocity ? cache.targetDirection[p] : Vector3.zero;
			cache.changedByPropertyColor[p] = cache.changedByPropertyColorLerp[p] = cache.changedByPropertyColorKeepAlpha[p] = false;
			cache.changedByPropertySize[p] = cache.changedByPropertyDeath[p] = false;
			cache.lifetimeColorId[p] = random.Next(playgroundParticles.lifetimeColors.Count);
		}
		
		/// <summary>The overflow offset for particle currentVal of a source with maxVal points: one step of offset for each time the points are used up.</summary>
		public static Vector3 GetOverflow2(Vector3 overflow, int currentVal, int maxVal) {
			// Integer division counts the full passes over the points: currentVal 25 with maxVal
			// 10 gives 2, so the offset is doubled, while particles 0 to 9 get none. A maxVal of 0
			// throws DivideByZeroException.
			return overflow * (currentVal / maxVal);
		}
		
		/// <summary>The overflow offset scaled along a point's direction.</summary>
		public static Vector3 GetOverflow2(Vector3 overflow, Vector3 direction, int currentVal, int maxVal) {
			// Vector3.Scale multiplies each component: overflow (1, 2, 0) with direction (0, 1, 1)
			// gives (0, 2, 0).
			return GetOverflow2(Vector3.Scale(overflow, direction), currentVal, maxVal);
		}
		
		/// <summary>The angle in degrees from a to b, negative when it turns clockwise around axis.</summary>
		public static float SignedAngle(Vector3 a, Vector3 b, Vector3 axis) {
			float lengths = a.magnitude * b.magnitude;
			// Near-zero vectors return 0 to avoid dividing by zero.
			if (lengths < 1e-10f) return 0;
			// The clamp stops rounding from pushing the cosine outside [-1, 1], where Acos gives
			// NaN.
			float angle = Mathf.Acos(Mathf.Clamp(Vector3.Dot(a, b) / lengths, -1, 1)) * Mathf.Rad2Deg;
			// The sign comes from the cross product along axis: from x to y around z, the cross
			// product is +z, so the result is +90.
			return Vector3.Dot(axis, Vector3.Cross(a, b)) < 0 ? -angle : angle;
		}
		
		/// <summary>Gives the next particle in turn a new life at position with velocity and color; the Script source's entry.</summary>
		public void Emit(Vector3 position, Vector3 velocity, Color32 color) {
			lock (locker) {
				int p = scriptedEmissionIndex;
				// The index wraps, so with 10 particles the call after index 9 reuses particle 0,
				// overwriting the oldest.
				scriptedEmissionIndex = (p + 1) % particleCount;
				playgroundCache.targetPosition[p] = position;
				// Rebirth runs after targetPosition is set, so the particle starts at position.
				// The velocity is set after Rebirth so that the given value replaces the one
				// Rebirth chose.
				Rebirth(this, p, internalRandom02);
				playgroundCache.velocity[p] = velocity;
				playgroundCache.scriptedColor[p] = color;
				// This marks the particle live, even for the Script source, whose rebirth flags
				// start false.
				playgroundCache.rebirth[p] = true;
			}
		}
		
		/// <summary>Sends particle p to every event of eventType.</summary>
		public void SendEvent(EVENTTYPEC eventType, int p) {
			for (int i = 0; i < events.Count; i++) {
				if (events[i].eventType == eventType) {
					// Position and velocity come from playgroundCache, but the colour comes from
					// particleCache.
					events[i].Send(playgroundCache.position[p], playgroundCache.velocity[p], particleCache[p].color);
				}
			}
		}
		
		/// <summary>Applies a manipulator to particle p when it will affect this emitter and p is within its size; magn is the distance falloff.</summary>
		public static void CalculateManipulator(PlaygroundParticlesC playgroundParticles, ManipulatorObjectC thisManipulator, int p, float t, float life, Vector3 particlePosition, Vector3 manipulatorPosition, float magn, bool localSpace) {
			if (!thisManipulator.willAffect || Vector3.Distance(manipulatorPosition, particlePosition) > thisManipulator.size) return;
			PlaygroundCache cache = playgroundParticles.playgroundCache;
			ManipulatorPropertyC property = thisManipulator.property;
			switch (thisManipulator.type) {
				case MANIPULATORTYPEC.Attractor:
					// The pull is strength / magn per unit of t: strength 2, magn 4 and t 0.02 add
					// 0.01 along the direction to the manipulator.
					cache.velocity[p] += (manipulatorPosition - particlePosition).normalized * (thisManipulator.strength / magn) * t;
					break;
				case MANIPULATORTYPEC.Repellent:
					cache.velocity[p] -= (manipulatorPosition - particlePosition).normalized * (thisManipulator.strength / magn) * t;
					break;
				case MANIPULATORTYPEC.Property:
					switch (property.type) {
						case MANIPULATORPROPERTYTYPEC.Color:
						case MANIPULATORPROPERTYTYPEC.LerpColor:
							Color color = playgroundParticles.particleCache[p].color;
							Color propertyColor = property.color;
							// Keeping alphas copies the particle's current alpha into the
							// manipulator's colour before it is applied.
							if (property.keepColorAlphas) propertyColor.a = color.a;
							bool lerp = property.type == MANIPULATORPROPERTYTYPEC.LerpColor;
							// LerpColor moves t * strength of the way on each call: t 0.02 with
							// strength 5 moves 10%.
							playgroundParticles.particleCache[p].color = lerp ? Color.Lerp(color, propertyColor, t * thisManipulator.strength) : propertyColor;
							cache.changedByPropertyColor[p] = !lerp;
							cache.changedByPropertyColorLerp[p] = lerp;
							cache.changedByPropertyColorKeepAlpha[p] = property.keepColorAlphas;
							break;
						case MANIPULATORPROPERTYTYPEC.Size:
							cache.size[p] = property.size;
							cache.changedByPropertySize[p] = true;
							break;
						case MANIPULATORPROPERTYTYPEC.Target:
							if (property.targets.Count > 0) {
								// Targets are shared out by particle index: with 3 targets,
								// particle 7 uses target 1.
								PlaygroundTransformC target = property.targets[p % property.targets.Count];
								// localSpace uses localPosition, which SetLocalTargetsPosition
								// computes relative to the emitter.
								cache.position[p] = Vector3.Lerp(particlePosition, localSpace ? target.localPosition : target.position, t * thisManipulator.strength);
							}
							break;
						case MANIPULATORPROPERTYTYPEC.Death:
							cache.changedByPropertyDeath[p] = true;
							// Death sets life to the full lifetime, so life >= lifetime and
							// Collisions then treats the particle as not alive.
							cache.death[p] = cache.birth[p] + playgroundParticles.lifetime;
							cache.life[p] = playgroundParticles.lifetime;
							break;
					}
					break;
			}
		}
		
		/// <summary>Bounces each live particle off the colliders in collisionMask that its last step passed through.</summary>
		public static void Collisions(PlaygroundParticlesC playgroundParticles) {
			PlaygroundCache cache = playgroundParticles.playgroundCache;
			RaycastHit hit;
			for (int p = 0; p < playgroundParticles.particleCount; p++) {
				// Particles that are not live, or whose life has reached lifetime, are skipped.
				if (!cache.rebirth[p] || cache.life[p] >= playgroundParticles.lifetime) continue;
				Vector3 step = cache.position[p] - cache.collisionParticlePosition[p];
				// The ray runs from collisionParticlePosition along this step and only as far as
				// the step is long, so it hits only colliders crossed during the step. A zero step
				// casts no ray.
				if (step != Vector3.zero && Physics.Raycast(cache.collisionParticlePosition[p], step, out hit, step.magnitude, playgroundParticles.collisionMask.value)) {
					cache.position[p] = hit.point;
					// For example, bounciness 0.5 turns a velocity of (0, -4, 0) against an upward
					// normal into (0, 2, 0).
					cache.velocity[p] = Vector3.Reflect(cache.velocity[p], hit.normal) * playgroundParticles.bounciness;
				}
			}
		}
		
		/// <summary>A world object for the mesh of the MeshFilter on objectTransform.</summary>
		public static WorldObject NewWorldObject(Transform objectTransform) {
			WorldObject newObject = new WorldObject { gameObject = objectTransform.gameObject, transform = objectTransform, cachedId = objectTransform.gameObject.GetInstanceID(), updateNormals = true };
			MeshFilter meshFilter = objectTransform.GetComponent<MeshFilter>();
			// Without a MeshFilter, or with no shared mesh, the mesh stays null and Update is not
			// called.
			newObject.mesh = meshFilter != null ? meshFilter.sharedMesh : null;
			if (newObject.mesh != null) newObject.Update();
			return newObject;
		}
		
		/// <summary>A skinned world object for the SkinnedMeshRenderer on objectTransform, posed once.</summary>
		public static SkinnedWorldObject NewSkinnedWorldObject(Transform objectTransform, int downResolution) {
			SkinnedWorldObject newObject = new SkinnedWorldObject { gameObject = objectTransform.gameObject, transform = objectTransform, cachedId = objectTransform.gameObject.GetInstanceID(), downResolution = downResolution };
			SkinnedMeshRenderer skinnedMeshRenderer = objectTransform.GetComponent<SkinnedMeshRenderer>();
			// Without a SkinnedMeshRenderer and its shared mesh, the object is returned with its
			// mesh and bones unset and no update run.
			if (skinnedMeshRenderer != null && skinnedMeshRenderer.sharedMesh != null) {
				newObject.mesh = skinnedMeshRenderer.sharedMesh;
				newObject.bones = skinnedMeshRenderer.bones;
				newObject.MeshUpdate();
				newObject.BoneUpdate();
				newObject.Update();
			}
			return newObject;
		}
		
		static float RandomRange(System.Random random, float min, float max) {
			// NextDouble lies in [0, 1): min 2 and max 4 give a value in [2, 4).
			return min + (float)random.NextDouble() * (max - min);
		}
		
		static Vector3 RandomRange(System.Random random, Vector3 min, Vector3 max) {
			// Each axis takes its own draw, so one call uses three random numbers.
			return new Vector3(RandomRange(random, min.x, max.x), RandomRange(random, min.y, max.y), RandomRange(random, min.z, max.z));
		}
	}
}
