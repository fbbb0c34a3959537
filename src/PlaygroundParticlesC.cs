/*
 * Advances one emitter's particles by a frame, split between a main-thread part and queued
 * background work. The main-thread part applies transform locks, measures the frame's delta from
 * PlaygroundC.globalTime, and resolves the emission source into a position, rotation, scale and
 * overflow direction. It then runs collisions and prepares manipulators and events. Next it clears
 * isDoneThread and queues a pass that, under the emitter's locker, fades masks, picks colours,
 * places targets, integrates velocity and position, and ages or rebirths each particle in
 * playgroundCache and particleCache. When turbulence is on, separate queued tasks add noise to
 * velocity under the same lock. isDoneThread is false from queueing until the pass ends, so calls
 * made in between return at once.
 */
using UnityEngine;
using System;
using ParticlePlayground;

namespace ParticlePlayground {
	public partial class PlaygroundParticlesC : MonoBehaviour {
		
		/// <param name="playgroundParticles">A particle system with a Playground component</param>
		public static void ThreadedCalculations(PlaygroundParticlesC playgroundParticles) {
			
			
			// A disabled component returns before lastTimeUpdated is written, so the first enabled
			// frame's localDeltaTime spans the whole disabled gap.
			if (!playgroundParticles.enabled) return;
			
			// While a queued pass still runs, the frame is skipped entirely. lastTimeUpdated is
			// not advanced, so the next delta also covers the skipped frames. Example: passes
			// ending late at 10.00 and 10.05 give a 0.05 delta, not 0.02.
			if (!playgroundParticles.isDoneThread) return;
			// After a frame flagged as not calculated, Start is called again and this call does no
			// simulation. Clearing the flag lets the next call proceed normally.
			if (playgroundParticles.cameFromNonCalculatedFrame) {
				playgroundParticles.Start();
				playgroundParticles.cameFromNonCalculatedFrame = false;
				return;
			}
			
			// Locks are written to the transform before any source reads it. A Paint source, or a
			// Transform or State source that is the emitter itself, therefore picks up the locked
			// values on this same frame.
			if (playgroundParticles.applyLockPosition) {
				if (playgroundParticles.lockPositionIsLocal) {
					playgroundParticles.particleSystemTransform.localPosition = playgroundParticles.lockPosition;
				} else {
					playgroundParticles.particleSystemTransform.position = playgroundParticles.lockPosition;
				}
			}
			
			// lockRotation holds Euler angles in degrees, converted through Quaternion.Euler
			// before they are assigned to the local or world rotation.
			if (playgroundParticles.applyLockRotation) {
				if (playgroundParticles.lockRotationIsLocal) {
					playgroundParticles.particleSystemTransform.localRotation = Quaternion.Euler(playgroundParticles.lockRotation);
				} else {
					playgroundParticles.particleSystemTransform.rotation = Quaternion.Euler(playgroundParticles.lockRotation);
				}
			}
			
			// Unlike position and rotation, the scale lock has no world option and always writes
			// localScale.
			if (playgroundParticles.applyLockScale) {
				playgroundParticles.particleSystemTransform.localScale = playgroundParticles.lockScale;
			}
			
			// The step comes from PlaygroundC.globalTime, not Unity's own frame delta. Example:
			// lastTimeUpdated 10.00 and globalTime 10.02 give 0.02.
			playgroundParticles.localDeltaTime = PlaygroundC.globalTime - playgroundParticles.lastTimeUpdated;
			
			playgroundParticles.lastTimeUpdated = PlaygroundC.globalTime;
			
			// t is the scaled step used for velocity, rotation, bending, damping and turbulence.
			// Mask fading uses the unscaled localDeltaTime instead. Example: delta 0.02 with
			// particleTimescale 0.5 gives t = 0.01.
			float t = playgroundParticles.localDeltaTime* playgroundParticles.particleTimescale;
			
			// These defaults give an identity matrix for the Script source and for frames with
			// emission off. stDir stays zero unless the SkinnedWorldObject case or a refreshing
			// Projection sets it.
			Vector3 stPos = Vector3.zero, stDir = Vector3.zero;
			Quaternion stRot = Quaternion.identity;
			Vector3 stSca = Vector3.one;
			
			// Read once per frame. It decides whether source offsets are zeroed and whether
			// manipulators are measured by localPosition or by world position.
			bool localSpace = (playgroundParticles.shurikenParticleSystem.simulationSpace == ParticleSystemSimulationSpace.Local);
			// Any non-zero component of overflowOffset sends target placement through the overflow
			// branches for every source type.
			bool overflow = playgroundParticles.overflowOffset != Vector3.zero;
			// Set only by the SkinnedWorldObject case. The queued pass checks it before calling
			// skinnedWorldObject.Update.
			bool skinnedWorldObjectReady = false;
			
			// Cached on the emitter so the queued pass knows whether to write stretch velocities
			// without touching the renderer off the main thread.
			playgroundParticles.renderModeStretch = playgroundParticles.particleSystemRenderer2.renderMode == ParticleSystemRenderMode.Stretch;
			
			// Source data is resolved only while emitting. With emit off, the defaults above stay
			// and none of the source-specific early returns can end the frame.
			if (playgroundParticles.emit) {
				
				switch (playgroundParticles.source) {
					
					// Script has nothing to resolve here. The queued pass also has no Script case
					// when placing targets, so scripted positions are left as they are.
					case SOURCEC.Script:
						
						break;
					
					case SOURCEC.State:
						
						// An empty state list ends the frame before collisions or the pass are
						// queued. lastTimeUpdated has already advanced, so that frame's time is
						// not simulated later.
						if (playgroundParticles.states.Count > 0) {
							
							// A state without a transform keeps the identity defaults, yet the
							// pass still reads that state's positions and normals.
							if (playgroundParticles.states[playgroundParticles.activeState].stateTransform != null) {
								
								// Initialization happens here, on the main thread, before the
								// queued pass calls GetPosition, GetNormal or GetColor on the
								// state.
								if (!playgroundParticles.states[playgroundParticles.activeState].initialized) {
									playgroundParticles.states[playgroundParticles.activeState].Initialize();
								}
								
								stPos = playgroundParticles.states[playgroundParticles.activeState].stateTransform.position;
								stRot = playgroundParticles.states[playgroundParticles.activeState].stateTransform.rotation;
								stSca = playgroundParticles.states[playgroundParticles.activeState].stateTransform.localScale;
								
								if (localSpace) {
									// In local simulation space particle positions are relative to
									// the emitter. When the state transform is the emitter or its
									// direct child, position and rotation are zeroed and only the
									// state's local scale is still applied through the matrix.
									if (playgroundParticles.states[playgroundParticles.activeState].stateTransform.parent == playgroundParticles.particleSystemTransform || playgroundParticles.states[playgroundParticles.activeState].stateTransform == playgroundParticles.particleSystemTransform) {
										stPos = Vector3.zero;
										stRot = Quaternion.Euler(Vector3.zero);
									}
								}
								
							}
							
						} else {
							return;
						}
						
						break;
					
					case SOURCEC.Transform:
						
						// Rotation and position are world values, while scale is localScale, so a
						// scaled parent does not affect the matrix built later.
						stPos = playgroundParticles.sourceTransform.position;
						stRot = playgroundParticles.sourceTransform.rotation;
						stSca = playgroundParticles.sourceTransform.localScale;
						
						// If both the emitter and the source is the same we set position and rotation to zero if localSpace is turned on
						if (localSpace) {
							if (playgroundParticles.sourceTransform == playgroundParticles.particleSystemTransform) {
								stPos = Vector3.zero;
								stRot = Quaternion.Euler(Vector3.zero);
							}
						}
						
						break;
					
					case SOURCEC.WorldObject:
						
						if (playgroundParticles.worldObject.gameObject != null) {
							
							// A differing instance ID means the referenced GameObject was
							// replaced. The cached world object is rebuilt from its transform
							// before any mesh data is used.
							if (playgroundParticles.worldObject.gameObject.GetInstanceID() != playgroundParticles.worldObject.cachedId) {
								playgroundParticles.worldObject = NewWorldObject(playgroundParticles.worldObject.gameObject.transform);
							}
							
							// Without a mesh the frame ends here, and nothing is queued.
							if (playgroundParticles.worldObject.mesh != null) {
								
								stPos = playgroundParticles.worldObject.transform.position;
								stRot = playgroundParticles.worldObject.transform.rotation;
								stSca = playgroundParticles.worldObject.transform.localScale;
								
								// Unlike the State and Transform cases, local space zeroes
								// position and rotation whatever the object's relation to the
								// emitter.
								if (localSpace) {
									stPos = Vector3.zero;
									stRot = Quaternion.Euler(Vector3.zero);
								}
								
								// The normals flag is copied every frame so inspector changes take
								// effect. Vertex data is refreshed only when
								// worldObjectUpdateVertices is set, otherwise the last sampled
								// vertices are reused.
								playgroundParticles.worldObject.updateNormals = playgroundParticles.worldObjectUpdateNormals;
								if (playgroundParticles.worldObjectUpdateVertices) {
									playgroundParticles.worldObject.Update();
								}
							} else {
								return;
							}
							
						} else {
							return;
						}
						
						break;
					
					case SOURCEC.SkinnedWorldObject:
						
						if (playgroundParticles.skinnedWorldObject.gameObject != null) {
							// The rebuild keeps the previous downResolution, which later sets the
							// vertex stride in the queued pass.
							if (playgroundParticles.skinnedWorldObject.gameObject.GetInstanceID() != playgroundParticles.skinnedWorldObject.cachedId) {
								playgroundParticles.skinnedWorldObject = NewSkinnedWorldObject(playgroundParticles.skinnedWorldObject.gameObject.transform, playgroundParticles.skinnedWorldObject.downResolution);
							}
						}
						
						// Readiness is checked after a possible rebuild. A missing object or mesh
						// ends the frame in the else branch below.
						skinnedWorldObjectReady = (playgroundParticles.skinnedWorldObject.gameObject != null && playgroundParticles.skinnedWorldObject.mesh != null);
						
						if (skinnedWorldObjectReady) {
							
							stPos = playgroundParticles.skinnedWorldObject.transform.position;
							stRot = playgroundParticles.skinnedWorldObject.transform.rotation;
							stSca = playgroundParticles.skinnedWorldObject.transform.localScale;
							stDir = playgroundParticles.skinnedWorldObject.transform.TransformDirection(playgroundParticles.overflowOffset); // The overflow offset calculated like this because we're recalculating this vector3.
							
							playgroundParticles.skinnedWorldObject.updateNormals = playgroundParticles.worldObjectUpdateNormals;
							
							// Mesh and bone data refresh only on frames divisible by
							// skinnedUpdateRate, so that rate must be non-zero. Example: rate 3
							// refreshes on frames 3, 6 and 9. The Update call in the queued pass
							// runs on every pass regardless.
							if (Time.frameCount % PlaygroundC.skinnedUpdateRate == 0) {
								if (playgroundParticles.worldObjectUpdateVertices) {
									playgroundParticles.skinnedWorldObject.MeshUpdate();
								}
								playgroundParticles.skinnedWorldObject.BoneUpdate();
							}
							
						} else {
							return;
						}
						
						break;
					
					case SOURCEC.Paint:
						
						// Paint emits around the emitter's own transform. Until Initialize has
						// run, the frame only initializes and returns, and simulation starts on
						// the next call.
						if (playgroundParticles.paint.initialized) {
							
							stPos = playgroundParticles.particleSystemTransform.position;
							stRot = playgroundParticles.particleSystemTransform.rotation;
							stSca = playgroundParticles.particleSystemTransform.localScale;
							
							if (playgroundParticles.paint.positionLength > 0) {
								// paint.Update runs once per particle index, up to the cache
								// length. With no painted positions the frame ends instead.
								for (int i = 0; i < playgroundParticles.particleCache.Length; i++) {
									playgroundParticles.paint.Update(i);
								}
							} else {
								return;
							}
							
						} else {
							playgroundParticles.paint.Initialize();
							
							return;
						}
						
						break;
					
					case SOURCEC.Projection:
						
						// Projection needs both a texture and a transform. Missing either ends the
						// frame before anything is queued.
						if (playgroundParticles.projection.projectionTexture != null && playgroundParticles.projection.projectionTransform != null) {
							
							if (!playgroundParticles.projection.initialized) {
								playgroundParticles.projection.Initialize();
							}
							
							stPos = playgroundParticles.projection.projectionTransform.position;
							stRot = playgroundParticles.projection.projectionTransform.rotation;
							stSca = playgroundParticles.projection.projectionTransform.localScale;
							
							// The Shuriken system is switched to world space here, and the change
							// persists, so later frames compute localSpace as false. The current
							// frame still uses the value read earlier.
							if (localSpace) {
								playgroundParticles.shurikenParticleSystem.simulationSpace = ParticleSystemSimulationSpace.World;
							}
							
							// A projection without liveUpdate samples its source once.
							// hasRefreshed then stops further refreshes until it is reset
							// elsewhere. stDir is recomputed only on refresh frames.
							if (playgroundParticles.projection.liveUpdate || !playgroundParticles.projection.hasRefreshed) {
								playgroundParticles.projection.UpdateSource();
								playgroundParticles.projection.Update();
								stDir = playgroundParticles.projection.projectionTransform.TransformDirection(playgroundParticles.overflowOffset);
								playgroundParticles.projection.hasRefreshed = true;
							}
							
						} else {
							return;
						}
						
						break;
				}
				
			}
			
			// Collisions run on the main thread before the pass is queued, so they see positions
			// left by the previous pass.
			if (playgroundParticles.collision) {
				Collisions(playgroundParticles);
			}
			
			// With main-thread syncing, positions from the previous pass are copied into
			// particleCache here, and the queued pass skips its own copy. This loop runs to
			// particleCount, not to the cache length.
			if (playgroundParticles.syncPositionsOnMainThread) {
				for (int i = 0; i < playgroundParticles.particleCount; i++) {
					playgroundParticles.particleCache[i].position = playgroundParticles.playgroundCache.position[i];
				}
			}
			
			// Indexes states[activeState] only when the source is State and the list holds states,
			// as a frame with emission off does not pass the empty-list return above.
			bool stateReadyForTextureColor = ((playgroundParticles.source == SOURCEC.State) && playgroundParticles.states.Count > 0 && (playgroundParticles.states[playgroundParticles.activeState].stateTexture != null));
			
			// Cached to reduce operations in threaded part
			for (int i = 0; i < playgroundParticles.manipulators.Count; i++) {
				// The emitter's own manipulators are updated and their positions cached relative
				// to the emitter on the main thread. They always affect this emitter, with no
				// layer test.
				playgroundParticles.manipulators[i].Update();
				playgroundParticles.manipulators[i].transform.SetLocalPosition(playgroundParticles.particleSystemTransform);
				playgroundParticles.manipulators[i].SetLocalTargetsPosition(playgroundParticles.particleSystemTransform);
				playgroundParticles.manipulators[i].willAffect = true;
			}
			
			for (int i = 0; i < PlaygroundC.reference.manipulators.Count; i++) {
				// Global manipulators act only if their layer mask has the emitter's layer bit
				// set. Example: layer 8 tests bit 256, and a mask of 256 or 768 passes while 512
				// fails.
				PlaygroundC.reference.manipulators[i].willAffect = ((PlaygroundC.reference.manipulators[i].affects.value & (1 << playgroundParticles.particleSystemGameObject.layer)) == 0) ? false : true;
				PlaygroundC.reference.manipulators[i].transform.SetLocalPosition(playgroundParticles.particleSystemTransform);
			}
			
			bool hasEvent = playgroundParticles.events.Count > 0;
			
			bool hasTimerEvent = false;
			
			if (hasEvent) {
				// Every event is initialized on each frame. When it has a target and does not
				// broadcast only to listeners, the emitter is added to the target's
				// eventControlledBy. The Contains check keeps that entry single.
				for (int i = 0; i < playgroundParticles.events.Count; i++) {
					playgroundParticles.events[i].Initialize();
					if (playgroundParticles.events[i].initializedTarget && (playgroundParticles.events[i].broadcastType != EVENTBROADCASTC.EventListeners)) {
						if (!playgroundParticles.events[i].target.eventControlledBy.Contains(playgroundParticles)) {
							playgroundParticles.events[i].target.eventControlledBy.Add(playgroundParticles);
						}
					}
					// With several Time events, hasTimerEvent keeps the result of the last one
					// checked, because each assignment overwrites the previous one.
					if (playgroundParticles.events[i].eventType == EVENTTYPEC.Time) {
						hasTimerEvent = playgroundParticles.events[i].UpdateTime();
					}
				}
			}

			// The flag is rechecked just before it is claimed. Clearing it makes later calls
			// return at the top until the queued pass sets it back to true.
			if (!playgroundParticles.isDoneThread) return;
			playgroundParticles.isDoneThread = false;
			
			// The lambda captures the st* values, t and the frame flags as they are here. Emitter
			// fields are read live when the task runs.
			PlaygroundC.RunAsync(() => {
				
				// The flag was cleared just above, so a flag that is already true when the task
				// starts means it should not run. It then returns before taking the lock.
				if (playgroundParticles.isDoneThread) return;
				
				// The turbulence tasks take the same locker, so their velocity changes never
				// interleave with this pass.
				lock (playgroundParticles.locker) {
					
					Matrix4x4 matrix = new Matrix4x4();
					Matrix4x4 rotationMatrix = new Matrix4x4();
					
					// matrix maps source-local points into simulation space, and rotationMatrix
					// only turns directions. Example: stPos (0,1,0), no rotation and scale 2 map
					// (1,0,0) to (2,1,0).
					matrix.SetTRS(stPos, stRot, stSca);
					rotationMatrix.SetTRS(Vector3.zero, stRot, Vector3.one);
					
					// dr is the stride through skinned vertices and also divides their count for
					// overflow. It is read once per pass.
					int dr = playgroundParticles.skinnedWorldObject.downResolution;
					
					int vi;
					
					var mCount = 0;
					
					// normal stays Vector3.up and serves as the reference axis when particles
					// rotate towards their direction.
					Vector3 tPos = Vector3.zero, mPos = Vector3.zero, normal = Vector3.up;
					
					var color = new Color();
					
					float pFrac;
					float magn;

					var hasLC = playgroundParticles.lifetimeColors.Count > 0;
					
					// The skinned object's per-pass update runs here off the main thread. It
					// follows the Mesh and Bone updates made on the main thread.
					if (skinnedWorldObjectReady) {
						playgroundParticles.skinnedWorldObject.Update();
					}
					
					// The length is captured once. If particleCache is replaced while the loop
					// runs, the check inside the loop ends the pass early.
					int pCacheLength = playgroundParticles.particleCache.Length;
					bool shouldBeMasked = false;
					
					// New mask arrays start at zero alpha with nothing masked. Every particle
					// outside the mask range therefore fades in from transparent.
					if (playgroundParticles.playgroundCache.maskAlpha.Length != pCacheLength) {
						playgroundParticles.playgroundCache.maskAlpha = new float[pCacheLength];
						playgroundParticles.playgroundCache.isMasked = new bool[pCacheLength];
					}
					
					for (int i = 0; i < playgroundParticles.particleCache.Length; i++) {
						
						// Ending early still sets isDoneThread, so the next frame can queue a
						// fresh pass against the new cache size.
						if (pCacheLength != playgroundParticles.particleCache.Length) {
							playgroundParticles.cameFromNonEmissionFrame = false;
							playgroundParticles.isDoneThread = true;
							return;
						}
						
						// Indices below particleMask fade out by localDeltaTime / particleMaskTime
						// per pass. Once alpha reaches zero, or the time is not positive, size is
						// forced to zero and the particle is marked masked. Example: time 0.5 and
						// delta 0.02 lower alpha by 0.04, so 25 passes take it from 1 to 0.
						if (i < playgroundParticles.particleMask) { // If this particle is masked
							if (playgroundParticles.playgroundCache.maskAlpha[i] <= 0.0 || playgroundParticles.particleMaskTime <= 0) {
								playgroundParticles.playgroundCache.isMasked[i] = true;
								playgroundParticles.playgroundCache.maskAlpha[i] = 0;
								playgroundParticles.particleCache[i].size = 0;
								shouldBeMasked = true;
							} else {
								shouldBeMasked = false;
								playgroundParticles.playgroundCache.maskAlpha[i] -= (1.0f / playgroundParticles.particleMaskTime) * playgroundParticles.localDeltaTime;
							}
						} else {
							shouldBeMasked = false;
							// Unmasked particles fade back in at the same rate. Once alpha is no
							// longer below 1, or particleMaskTime is not positive, it is set to
							// exactly 1 and isMasked is cleared.
							if (playgroundParticles.playgroundCache.maskAlpha[i] < 1.0 && playgroundParticles.particleMaskTime > 0) {
								playgroundParticles.playgroundCache.maskAlpha[i] += (1.0f / playgroundParticles.particleMaskTime) * playgroundParticles.localDeltaTime;
							} else {
								playgroundParticles.playgroundCache.maskAlpha[i] = 1.0f;
								playgroundParticles.playgroundCache.isMasked[i] = false;
							}
						}
						
						// Colour is recomputed only for particles whose colour is not held by a
						// property. Held particles keep their own colour, with the lifetime alpha
						// when keep-alpha applies.
						if (!playgroundParticles.playgroundCache.changedByPropertyColor[i] && !playgroundParticles.playgroundCache.changedByPropertyColorLerp[i]) {
							
							// colorSource chooses among source colours, one lifetime gradient, or
							// a per-particle pick from several gradients.
							switch (playgroundParticles.colorSource) {
								
								case COLORSOURCEC.Source:
									switch (playgroundParticles.source) {
										// Script colours come only from scriptedColor, so they
										// include the alpha set by the script.
										case SOURCEC.Script: // Script color and alpha
											color = playgroundParticles.playgroundCache.scriptedColor[i];
											break;
										
										case SOURCEC.State:
											if (stateReadyForTextureColor) {
												color = playgroundParticles.states[playgroundParticles.activeState].GetColor(i);
											} else {
												// Lifetime gradients are sampled at life / lifetime
												// clamped to 0..1. Example: life 1.5 and lifetime 3
												// sample 0.5, and life 4 samples 1.
												color = playgroundParticles.lifetimeColor.Evaluate(Mathf.Clamp01(playgroundParticles.playgroundCache.life[i] / playgroundParticles.lifetime));
											}
											break;
											
										case SOURCEC.Projection:
											color = playgroundParticles.projection.GetColor(i);
											break;
										
										case SOURCEC.Paint:
											color = playgroundParticles.paint.GetColor(i);
											break;
										
										default:
											color = playgroundParticles.lifetimeColor.Evaluate(Mathf.Clamp01(playgroundParticles.playgroundCache.life[i] / playgroundParticles.lifetime));
											break;
											
									}
									// This can only lower alpha, capping it at the gradient's
									// alpha. Example: gradient alpha 0.3 over source alpha 1 gives
									// 0.3. Gradient alpha 0.8 over source alpha 0.5 leaves 0.5.
									if (playgroundParticles.sourceUsesLifetimeAlpha) {
										color.a = Mathf.Clamp(playgroundParticles.lifetimeColor.Evaluate(Mathf.Clamp01(playgroundParticles.playgroundCache.life[i] / playgroundParticles.lifetime)).a, 0, color.a);
									}
									
									break;
								
								case COLORSOURCEC.LifetimeColor:
									color = playgroundParticles.lifetimeColor.Evaluate(Mathf.Clamp01(playgroundParticles.playgroundCache.life[i] / playgroundParticles.lifetime));
									break;
								
								case COLORSOURCEC.LifetimeColors:
									// lifetimeColorId wraps over the gradient count. Example: id 5
									// with 3 gradients uses gradient 2. With no gradients the
									// single lifetime gradient is used instead.
									if (hasLC)
										color = playgroundParticles.lifetimeColors[playgroundParticles.playgroundCache.lifetimeColorId[i] % playgroundParticles.lifetimeColors.Count].gradient.Evaluate(Mathf.Clamp01(playgroundParticles.playgroundCache.life[i] / playgroundParticles.lifetime));
									else
										color = playgroundParticles.lifetimeColor.Evaluate(Mathf.Clamp01(playgroundParticles.playgroundCache.life[i] / playgroundParticles.lifetime));
									
									break;
							}
						
						} else {
							// A property-held colour is read back from particleCache, which holds
							// the value written on the previous pass.
							color = playgroundParticles.particleCache[i].color;
							if (playgroundParticles.playgroundCache.changedByPropertyColorKeepAlpha[i]) {
								color.a = Mathf.Clamp(playgroundParticles.lifetimeColor.Evaluate(Mathf.Clamp01(playgroundParticles.playgroundCache.life[i] / playgroundParticles.lifetime)).a, 0, color.a);
							}
						}
						
						// Multiplying a Color by a float scales all four channels. A masked
						// particle therefore darkens as well as fading.
						color *= playgroundParticles.playgroundCache.maskAlpha[i];
						
						playgroundParticles.particleCache[i].color = color;
						
						// The same colour goes to the render cache and to playgroundCache. The
						// copy in playgroundCache is the one taken as initialColor at birth.
						playgroundParticles.playgroundCache.color[i] = color;
						
						if (playgroundParticles.emit) {
							
							switch (playgroundParticles.source) {
								
								case SOURCEC.State:
									// Targets are recomputed only at rebirth, or every pass when
									// onlySourcePositioning is set. previousTargetPosition is
									// saved first for delta movement and movement compensation.
									if (playgroundParticles.playgroundCache.rebirth[i] || playgroundParticles.onlySourcePositioning) {
										playgroundParticles.playgroundCache.previousTargetPosition[i] = playgroundParticles.playgroundCache.targetPosition[i];
										
										if (playgroundParticles.applyInitialLocalVelocity) {
											// Initial local velocity is scaled per axis by the
											// state normal, then turned by the source rotation.
											// Example: velocity (0,2,0) with normal (0,1,0) gives
											// (0,2,0) before rotation.
											playgroundParticles.playgroundCache.targetDirection[i] = rotationMatrix.MultiplyPoint3x4(Vector3.Scale(playgroundParticles.playgroundCache.initialLocalVelocity[i], playgroundParticles.states[playgroundParticles.activeState].GetNormal(i)));
										}
										
										if (!overflow) {
											// Scatter is added after the matrix, so it is neither
											// rotated nor scaled with the source.
											playgroundParticles.playgroundCache.targetPosition[i] = matrix.MultiplyPoint3x4(playgroundParticles.states[playgroundParticles.activeState].GetPosition(i)) + playgroundParticles.playgroundCache.scatterPosition[i];
										} else {
											
											// SourceTransform adds the overflow before the matrix,
											// so it rotates and scales with the source. World adds
											// it after, unrotated. SourcePoint passes the point's
											// normal to GetOverflow2 and stays inside the matrix.
											// Each call receives the index and the state's
											// position count.
											switch (playgroundParticles.overflowMode) {
												case OVERFLOWMODEC.SourceTransform:
													playgroundParticles.playgroundCache.targetPosition[i] = matrix.MultiplyPoint3x4(playgroundParticles.states[playgroundParticles.activeState].GetPosition(i) + GetOverflow2(playgroundParticles.overflowOffset, i, playgroundParticles.states[playgroundParticles.activeState].positionLength)) + playgroundParticles.playgroundCache.scatterPosition[i];
													break;
												
												case OVERFLOWMODEC.World:
													playgroundParticles.playgroundCache.targetPosition[i] = matrix.MultiplyPoint3x4(playgroundParticles.states[playgroundParticles.activeState].GetPosition(i)) + GetOverflow2(playgroundParticles.overflowOffset, i, playgroundParticles.states[playgroundParticles.activeState].positionLength) + playgroundParticles.playgroundCache.scatterPosition[i];
													break;
												
												case OVERFLOWMODEC.SourcePoint:
													playgroundParticles.playgroundCache.targetPosition[i] = matrix.MultiplyPoint3x4(playgroundParticles.states[playgroundParticles.activeState].GetPosition(i) + GetOverflow2(playgroundParticles.overflowOffset, playgroundParticles.states[playgroundParticles.activeState].GetNormal(i), i, playgroundParticles.states[playgroundParticles.activeState].positionLength)) + playgroundParticles.playgroundCache.scatterPosition[i];
													break;
											}
											
										}
										
										// Compensation is the target's movement since its last
										// placement. The integration step later adds it to the
										// position, optionally weighted by a lifetime curve.
										if (localSpace && playgroundParticles.applyLocalSpaceMovementCompensation) {
											playgroundParticles.playgroundCache.localSpaceMovementCompensation[i] = playgroundParticles.playgroundCache.targetPosition[i] - playgroundParticles.playgroundCache.previousTargetPosition[i];
										}
										
									}
									break;

								case SOURCEC.Transform:
									if (playgroundParticles.playgroundCache.rebirth[i] || playgroundParticles.onlySourcePositioning) {
										
										playgroundParticles.playgroundCache.previousTargetPosition[i] = playgroundParticles.playgroundCache.targetPosition[i];
										
										if (playgroundParticles.applyInitialLocalVelocity) {
											// A Transform source has one point, so direction is
											// the initial velocity turned by stRot alone, with no
											// normal.
											playgroundParticles.playgroundCache.targetDirection[i] = stRot * playgroundParticles.playgroundCache.initialLocalVelocity[i];
										}
										
										if (!overflow) {
											// Every particle starts at the single transform
											// position plus its scatter. The overflow calls below
											// pass a count of 1.
											playgroundParticles.playgroundCache.targetPosition[i] = stPos + playgroundParticles.playgroundCache.scatterPosition[i];
										} else {
											switch (playgroundParticles.overflowMode) {
												case OVERFLOWMODEC.SourceTransform:
													// SourceTransform and SourcePoint give the same
													// result here, both through the matrix. World adds
													// the overflow to stPos unrotated.
													playgroundParticles.playgroundCache.targetPosition[i] = matrix.MultiplyPoint3x4(GetOverflow2(playgroundParticles.overflowOffset, i, 1)) + playgroundParticles.playgroundCache.scatterPosition[i];
													break;
												
												case OVERFLOWMODEC.World:
													playgroundParticles.playgroundCache.targetPosition[i] = stPos + GetOverflow2(playgroundParticles.overflowOffset, i, 1) + playgroundParticles.playgroundCache.scatterPosition[i];
													break;
												
												case OVERFLOWMODEC.SourcePoint:
													playgroundParticles.playgroundCache.targetPosition[i] = matrix.MultiplyPoint3x4(GetOverflow2(playgroundParticles.overflowOffset, i, 1)) + playgroundParticles.playgroundCache.scatterPosition[i];
													break;
											}
										}
										
										if (localSpace && playgroundParticles.applyLocalSpaceMovementCompensation) {
											playgroundParticles.playgroundCache.localSpaceMovementCompensation[i] = playgroundParticles.playgroundCache.targetPosition[i] - playgroundParticles.playgroundCache.previousTargetPosition[i];
										}
									}
									break;
								
								case SOURCEC.WorldObject:
									if (playgroundParticles.playgroundCache.rebirth[i] || playgroundParticles.onlySourcePositioning) {
										playgroundParticles.playgroundCache.previousTargetPosition[i] = playgroundParticles.playgroundCache.targetPosition[i];
										
										if (playgroundParticles.applyInitialLocalVelocity) {
											// Particles wrap over the vertices. Example: 100
											// particles on 40 vertices put particle 85 on vertex
											// 5. Normals use the same index, modulo the vertex
											// count.
											playgroundParticles.playgroundCache.targetDirection[i] = rotationMatrix.MultiplyPoint3x4(Vector3.Scale(playgroundParticles.playgroundCache.initialLocalVelocity[i], playgroundParticles.worldObject.normals[i % playgroundParticles.worldObject.vertexPositions.Length]));
										}
										
										if (!overflow) {
											playgroundParticles.playgroundCache.targetPosition[i] = matrix.MultiplyPoint3x4(playgroundParticles.worldObject.vertexPositions[i % playgroundParticles.worldObject.vertexPositions.Length]) + playgroundParticles.playgroundCache.scatterPosition[i];
										} else {
											
											switch (playgroundParticles.overflowMode) {
												case OVERFLOWMODEC.SourceTransform:
													playgroundParticles.playgroundCache.targetPosition[i] = matrix.MultiplyPoint3x4(playgroundParticles.worldObject.vertexPositions[i % playgroundParticles.worldObject.vertexPositions.Length] + GetOverflow2(playgroundParticles.overflowOffset, i, playgroundParticles.worldObject.vertexPositions.Length)) + playgroundParticles.playgroundCache.scatterPosition[i];
													break;
												
												case OVERFLOWMODEC.World:
													playgroundParticles.playgroundCache.targetPosition[i] = matrix.MultiplyPoint3x4(playgroundParticles.worldObject.vertexPositions[i % playgroundParticles.worldObject.vertexPositions.Length]) + GetOverflow2(playgroundParticles.overflowOffset, i, playgroundParticles.worldObject.vertexPositions.Length) + playgroundParticles.playgroundCache.scatterPosition[i];
													break;
												
												case OVERFLOWMODEC.SourcePoint:
													playgroundParticles.playgroundCache.targetPosition[i] = matrix.MultiplyPoint3x4(playgroundParticles.worldObject.vertexPositions[i % playgroundParticles.worldObject.vertexPositions.Length] + GetOverflow2(playgroundParticles.overflowOffset, playgroundParticles.worldObject.normals[i % playgroundParticles.worldObject.normals.Length], i, playgroundParticles.worldObject.vertexPositions.Length)) + playgroundParticles.playgroundCache.scatterPosition[i];
													break;
											}
											
										}
										
										if (localSpace && playgroundParticles.applyLocalSpaceMovementCompensation) {
											playgroundParticles.playgroundCache.localSpaceMovementCompensation[i] = playgroundParticles.playgroundCache.targetPosition[i] - playgroundParticles.playgroundCache.previousTargetPosition[i];
										}
										
									}
									break;
								
								case SOURCEC.SkinnedWorldObject:
									if (playgroundParticles.playgroundCache.rebirth[i] || playgroundParticles.onlySourcePositioning) {
										playgroundParticles.playgroundCache.previousTargetPosition[i] = playgroundParticles.playgroundCache.targetPosition[i];
										
										if (playgroundParticles.applyInitialLocalVelocity) {
											playgroundParticles.playgroundCache.targetDirection[i] = rotationMatrix.MultiplyPoint3x4(Vector3.Scale(playgroundParticles.playgroundCache.initialLocalVelocity[i], playgroundParticles.skinnedWorldObject.normals[i % playgroundParticles.skinnedWorldObject.normals.Length]));
										}
										
										// The vertex index strides by dr and wraps. Example: dr 2
										// on 300 vertices puts particle 160 on vertex 20. These
										// positions are added without the matrix, and the overflow
										// count here is 300 / 2 = 150.
										vi = Mathf.RoundToInt(i * dr) % playgroundParticles.skinnedWorldObject.vertexPositions.Length;
										
										if (!overflow) {
											playgroundParticles.playgroundCache.targetPosition[i] = playgroundParticles.skinnedWorldObject.vertexPositions[vi] + playgroundParticles.playgroundCache.scatterPosition[i];
										} else {
											
											switch (playgroundParticles.overflowMode) {
												case OVERFLOWMODEC.SourceTransform:
													// SourceTransform uses stDir, the offset already
													// turned by the object's transform on the main
													// thread. World uses the raw offset.
													playgroundParticles.playgroundCache.targetPosition[i] = playgroundParticles.skinnedWorldObject.vertexPositions[vi] + GetOverflow2(stDir, i, playgroundParticles.skinnedWorldObject.vertexPositions.Length/dr) + playgroundParticles.playgroundCache.scatterPosition[i];
													break;
												
												case OVERFLOWMODEC.World:
													playgroundParticles.playgroundCache.targetPosition[i] = playgroundParticles.skinnedWorldObject.vertexPositions[vi] + GetOverflow2(playgroundParticles.overflowOffset, i, playgroundParticles.skinnedWorldObject.vertexPositions.Length/dr) + playgroundParticles.playgroundCache.scatterPosition[i];
													break;
												
												case OVERFLOWMODEC.SourcePoint:
													playgroundParticles.playgroundCache.targetPosition[i] = playgroundParticles.skinnedWorldObject.vertexPositions[vi] + GetOverflow2(playgroundParticles.overflowOffset, playgroundParticles.skinnedWorldObject.normals[vi], i, playgroundParticles.skinnedWorldObject.vertexPositions.Length/dr) + playgroundParticles.playgroundCache.scatterPosition[i];
													break;
											}
											
										}
										
										if (localSpace && playgroundParticles.applyLocalSpaceMovementCompensation) {
											playgroundParticles.playgroundCache.localSpaceMovementCompensation[i] = playgroundParticles.playgroundCache.targetPosition[i] - playgroundParticles.playgroundCache.previousTargetPosition[i];
										}
									}
									break;
								
								case SOURCEC.Projection:
									if (playgroundParticles.playgroundCache.rebirth[i] || playgroundParticles.onlySourcePositioning) {
										playgroundParticles.playgroundCache.previousTargetPosition[i] = playgroundParticles.playgroundCache.targetPosition[i];
										
										if (playgroundParticles.applyInitialLocalVelocity) {
											// Projection positions and normals are used as
											// returned, with no matrix and no rotation applied to
											// the velocity.
											playgroundParticles.playgroundCache.targetDirection[i] = Vector3.Scale(playgroundParticles.projection.GetNormal(i), playgroundParticles.playgroundCache.initialLocalVelocity[i]);
										}
										
										if (!overflow) {
											playgroundParticles.playgroundCache.targetPosition[i] = playgroundParticles.projection.GetPosition(i) + playgroundParticles.playgroundCache.scatterPosition[i];
										} else {
											switch (playgroundParticles.overflowMode) {
												case OVERFLOWMODEC.SourceTransform:
													playgroundParticles.playgroundCache.targetPosition[i] = playgroundParticles.projection.GetPosition(i) + GetOverflow2(stDir, i, playgroundParticles.projection.positionLength) + playgroundParticles.playgroundCache.scatterPosition[i];
													break;
												
												case OVERFLOWMODEC.World:
													playgroundParticles.playgroundCache.targetPosition[i] = playgroundParticles.projection.GetPosition(i) + GetOverflow2(playgroundParticles.overflowOffset, i, playgroundParticles.projection.positionLength) + playgroundParticles.playgroundCache.scatterPosition[i];
													break;
												
												case OVERFLOWMODEC.SourcePoint:
													// SourcePoint scales the rotated offset stDir per
													// axis by the projected normal before it is passed
													// on.
													playgroundParticles.playgroundCache.targetPosition[i] = playgroundParticles.projection.GetPosition(i) + GetOverflow2(Vector3.Scale(stDir, playgroundParticles.projection.GetNormal(i)), i, playgroundParticles.projection.positionLength) + playgroundParticles.playgroundCache.scatterPosition[i];
													break;
											}
										}
									}
									break;
								
								case SOURCEC.Paint:
									if (playgroundParticles.playgroundCache.rebirth[i] || playgroundParticles.onlySourcePositioning) {
										playgroundParticles.playgroundCache.previousTargetPosition[i] = playgroundParticles.playgroundCache.targetPosition[i];
										
										if (playgroundParticles.applyInitialLocalVelocity) {
											// Each painted point carries its own rotation, which
											// turns the normal-scaled initial velocity.
											playgroundParticles.playgroundCache.targetDirection[i] = (playgroundParticles.paint.GetRotation(i) * Vector3.Scale(playgroundParticles.playgroundCache.initialLocalVelocity[i], playgroundParticles.paint.GetNormal(i)));
										}
										
										if (!overflow) {
											playgroundParticles.playgroundCache.targetPosition[i] = playgroundParticles.paint.GetPosition(i) + playgroundParticles.playgroundCache.scatterPosition[i];
										} else {
											
											switch (playgroundParticles.overflowMode) {
												
												case OVERFLOWMODEC.SourceTransform:
													// The overflow offset is turned by the point's
													// rotation before GetOverflow2 for SourceTransform.
													// SourcePoint turns the result instead.
													playgroundParticles.playgroundCache.targetPosition[i] = playgroundParticles.paint.GetPosition(i) + GetOverflow2(playgroundParticles.paint.GetRotation(i) * playgroundParticles.overflowOffset, i, playgroundParticles.paint.positionLength) + playgroundParticles.playgroundCache.scatterPosition[i];
													break;
												
												case OVERFLOWMODEC.World:
													playgroundParticles.playgroundCache.targetPosition[i] = playgroundParticles.paint.GetPosition(i) + GetOverflow2(playgroundParticles.overflowOffset, i, playgroundParticles.paint.positionLength) + playgroundParticles.playgroundCache.scatterPosition[i];
													break;
												
												case OVERFLOWMODEC.SourcePoint:
													playgroundParticles.playgroundCache.targetPosition[i] = playgroundParticles.paint.GetPosition(i) + playgroundParticles.paint.GetRotation(i) * GetOverflow2(playgroundParticles.overflowOffset, playgroundParticles.paint.GetNormal(i), i, playgroundParticles.paint.positionLength) + playgroundParticles.playgroundCache.scatterPosition[i];
													break;
											}
											
										}
										
										if (localSpace && playgroundParticles.applyLocalSpaceMovementCompensation) {
											playgroundParticles.playgroundCache.localSpaceMovementCompensation[i] = playgroundParticles.playgroundCache.targetPosition[i] - playgroundParticles.playgroundCache.previousTargetPosition[i];
										}
									}
									break;
							}
						}
						
						// At exactly zero life the particle jumps to its target, and its current
						// colour is stored as the initial colour.
						if (playgroundParticles.playgroundCache.life[i] == 0) {
							playgroundParticles.playgroundCache.position[i] = playgroundParticles.playgroundCache.targetPosition[i];
							playgroundParticles.playgroundCache.initialColor[i] = color;
						}
						
						if (playgroundParticles.playgroundCache.rebirth[i]) {
							
							if (playgroundParticles.playgroundCache.life[i] <= PlaygroundC.globalTime + playgroundParticles.lifetime) {
								
								// Size is recomputed unless a property holds it. Example: initial
								// size 1, lifetime-size curve 0.5 and scale 2 give size 1.
								if (!playgroundParticles.playgroundCache.changedByPropertySize[i]) {
									if (playgroundParticles.applyLifetimeSize) {
										playgroundParticles.playgroundCache.size[i] = (playgroundParticles.playgroundCache.initialSize[i] * playgroundParticles.lifetimeSize.Evaluate(Mathf.Clamp01(playgroundParticles.playgroundCache.life[i] / playgroundParticles.lifetime))) * playgroundParticles.scale;
									} else {
										playgroundParticles.playgroundCache.size[i] = playgroundParticles.playgroundCache.initialSize[i] * playgroundParticles.scale;
									}
								}
								
								// Masked particles render at size zero while the cached size is
								// kept for when the mask lifts.
								playgroundParticles.particleCache[i].size = !shouldBeMasked ? playgroundParticles.playgroundCache.size[i] : 0;
								
								mCount = 0;
								
								// For each local manipulator, magn is the distance to the particle
								// divided by strengthDistanceEffect, or 10 when that is not
								// positive. Example: distance 4 with effect 2 gives 2. Null
								// transforms are skipped.
								while (mCount < playgroundParticles.manipulators.Count) {
									if (playgroundParticles.manipulators[mCount].transform != null) {
										mPos = localSpace ? playgroundParticles.manipulators[mCount].transform.localPosition : playgroundParticles.manipulators[mCount].transform.position;
										magn = playgroundParticles.manipulators[mCount].strengthDistanceEffect > 0 ? Vector3.Distance(mPos, playgroundParticles.playgroundCache.position[i]) / playgroundParticles.manipulators[mCount].strengthDistanceEffect : 10;
										CalculateManipulator(playgroundParticles, playgroundParticles.manipulators[mCount], i, t, playgroundParticles.playgroundCache.life[i], playgroundParticles.playgroundCache.position[i], mPos, magn, localSpace);
									}
									mCount++;
								}
								
								mCount = 0;
								
								// Global manipulators use the same distance rule. Their layer
								// filter was stored in willAffect on the main thread.
								while (mCount < PlaygroundC.reference.manipulators.Count) {
									if (PlaygroundC.reference.manipulators[mCount].transform != null) {
										mPos = localSpace ? PlaygroundC.reference.manipulators[mCount].transform.localPosition : PlaygroundC.reference.manipulators[mCount].transform.position;
										magn = PlaygroundC.reference.manipulators[mCount].strengthDistanceEffect > 0 ? Vector3.Distance(mPos, playgroundParticles.playgroundCache.position[i]) / PlaygroundC.reference.manipulators[mCount].strengthDistanceEffect : 10;
										CalculateManipulator(playgroundParticles, PlaygroundC.reference.manipulators[mCount], i, t, playgroundParticles.playgroundCache.life[i], playgroundParticles.playgroundCache.position[i], mPos, magn, localSpace);
									}
									mCount++;
								}
								
								if (!playgroundParticles.onlySourcePositioning) {
									
									// Bending reflects the axis-scaled velocity about the unit
									// direction to the target (Normalized) or to the previous
									// position, and adds it scaled by t.
									if (playgroundParticles.applyVelocityBending) {
										
										if (playgroundParticles.velocityBendingType == VELOCITYBENDINGTYPEC.Normalized) {
											playgroundParticles.playgroundCache.velocity[i] += Vector3.Reflect(new Vector3(playgroundParticles.playgroundCache.velocity[i].x * playgroundParticles.velocityBending.x, playgroundParticles.playgroundCache.velocity[i].y * playgroundParticles.velocityBending.y, playgroundParticles.playgroundCache.velocity[i].z * playgroundParticles.velocityBending.z), (playgroundParticles.playgroundCache.targetPosition[i] - playgroundParticles.playgroundCache.position[i]).normalized) * t;
										} else {
											playgroundParticles.playgroundCache.velocity[i] += Vector3.Reflect(new Vector3(playgroundParticles.playgroundCache.velocity[i].x * playgroundParticles.velocityBending.x, playgroundParticles.playgroundCache.velocity[i].y * playgroundParticles.velocityBending.y, playgroundParticles.playgroundCache.velocity[i].z * playgroundParticles.velocityBending.z), (playgroundParticles.playgroundCache.previousParticlePosition[i] - playgroundParticles.playgroundCache.position[i]).normalized) * t;
										}
										
									}
									
									// On a particle's first pass, the source's movement since its
									// last target is added to velocity times
									// deltaMovementStrength. This is skipped after a non-emission
									// frame and for Script sources.
									if (!playgroundParticles.cameFromNonEmissionFrame && playgroundParticles.calculateDeltaMovement && playgroundParticles.playgroundCache.life[i] == 0 && playgroundParticles.source != SOURCEC.Script) {
										
										tPos = playgroundParticles.playgroundCache.targetPosition[i] - playgroundParticles.playgroundCache.previousTargetPosition[i];
										playgroundParticles.playgroundCache.velocity[i] += (tPos * playgroundParticles.deltaMovementStrength);
									}
									
									playgroundParticles.playgroundCache.previousTargetPosition[i] = playgroundParticles.playgroundCache.targetPosition[i];
									
									// Gravity is subtracted, so a positive y pulls downward.
									// Example: gravity (0,9.81,0) and t 0.02 lower y velocity by
									// about 0.196.
									playgroundParticles.playgroundCache.velocity[i] -= (playgroundParticles.gravity * t);
									
									if (playgroundParticles.applyLifetimeVelocity) {
										playgroundParticles.playgroundCache.velocity[i] += (playgroundParticles.lifetimeVelocity.Evaluate(Mathf.Clamp01(playgroundParticles.playgroundCache.life[i] / playgroundParticles.lifetime))) * t;
									}
									
									// An exactly zero velocity skips clamping, damping, the
									// position step, movement compensation and stretch updates for
									// this pass.
									if (playgroundParticles.playgroundCache.velocity[i] != Vector3.zero) { // This prevents particles from moving at zero velocity
										
										// The test uses squared length but the clamp uses length,
										// capping speed at maxVelocity. Example: maxVelocity 4 and
										// speed 5 (25 > 4) clamp to 4.
										if (playgroundParticles.playgroundCache.velocity[i].sqrMagnitude > playgroundParticles.maxVelocity) {
											playgroundParticles.playgroundCache.velocity[i] = Vector3.ClampMagnitude(playgroundParticles.playgroundCache.velocity[i], playgroundParticles.maxVelocity);
										}
										
										// Damping lerps velocity toward zero by damping * t.
										// Example: damping 2 and t 0.02 remove 4%. Lerp clamps its
										// factor, so damping * t of 1 or more stops the particle.
										if (playgroundParticles.damping > 0) {
											playgroundParticles.playgroundCache.velocity[i] = Vector3.Lerp(playgroundParticles.playgroundCache.velocity[i], Vector3.zero, playgroundParticles.damping * t);
										}
										
										// Axis constraints
										if (playgroundParticles.axisConstraints.x) {
											playgroundParticles.playgroundCache.velocity[i].x = 0;
										}
										
										if (playgroundParticles.axisConstraints.y) {
											playgroundParticles.playgroundCache.velocity[i].y = 0;
										}
										
										if (playgroundParticles.axisConstraints.z) {
											playgroundParticles.playgroundCache.velocity[i].z = 0;
										}
										
										// The pre-move position is stored for collision code
										// before the particle advances.
										playgroundParticles.playgroundCache.collisionParticlePosition[i] = playgroundParticles.playgroundCache.previousParticlePosition[i];
										
										// Explicit Euler step: position advances by velocity * t
										// after all velocity changes above.
										playgroundParticles.playgroundCache.position[i] += (playgroundParticles.playgroundCache.velocity[i] * t);
										
										if (playgroundParticles.applyLocalSpaceMovementCompensation) {
											if (!playgroundParticles.applyMovementCompensationLifetimeStrength) {
												playgroundParticles.playgroundCache.position[i] += playgroundParticles.playgroundCache.localSpaceMovementCompensation[i];
											} else {
												playgroundParticles.playgroundCache.position[i] += playgroundParticles.playgroundCache.localSpaceMovementCompensation[i] * (playgroundParticles.movementCompensationLifetimeStrength.Evaluate(Mathf.Clamp01(playgroundParticles.playgroundCache.life[i] / playgroundParticles.lifetime)));
											}
										}
										
										// Stretch velocity slerps toward this pass's displacement
										// at rate t * stretchSpeed, optionally scaled by a
										// lifetime curve. It is written to particleCache for the
										// renderer.
										if (playgroundParticles.renderModeStretch) {
											if (playgroundParticles.applyLifetimeStretching) {
												playgroundParticles.particleCache[i].velocity = Vector3.Slerp(playgroundParticles.particleCache[i].velocity, playgroundParticles.playgroundCache.position[i] - playgroundParticles.playgroundCache.previousParticlePosition[i], t * playgroundParticles.stretchSpeed) * playgroundParticles.stretchLifetime.Evaluate(playgroundParticles.playgroundCache.life[i] / playgroundParticles.lifetime);
											} else {
												playgroundParticles.particleCache[i].velocity = Vector3.Slerp(playgroundParticles.particleCache[i].velocity, playgroundParticles.playgroundCache.position[i] - playgroundParticles.playgroundCache.previousParticlePosition[i], t * playgroundParticles.stretchSpeed);
											}
										}
										
									}
								
								} else {
									
									// In source-only mode particles snap to their targets, except
									// for Script, and stretch follows the targets' movement.
									if (playgroundParticles.renderModeStretch) {
										if (playgroundParticles.applyLifetimeStretching) {
											playgroundParticles.particleCache[i].velocity = Vector3.Slerp(playgroundParticles.particleCache[i].velocity, playgroundParticles.playgroundCache.targetPosition[i] - playgroundParticles.playgroundCache.previousTargetPosition[i], t * playgroundParticles.stretchSpeed) * playgroundParticles.stretchLifetime.Evaluate(playgroundParticles.playgroundCache.life[i] / playgroundParticles.lifetime);
										} else {
											playgroundParticles.particleCache[i].velocity = Vector3.Slerp(playgroundParticles.particleCache[i].velocity, playgroundParticles.playgroundCache.targetPosition[i] - playgroundParticles.playgroundCache.previousTargetPosition[i], t * playgroundParticles.stretchSpeed);
										}
									}
									
									playgroundParticles.playgroundCache.previousTargetPosition[i] = playgroundParticles.playgroundCache.targetPosition[i];
									
									if (playgroundParticles.source != SOURCEC.Script) {
										playgroundParticles.playgroundCache.position[i] = playgroundParticles.playgroundCache.targetPosition[i];
									}
								}
								
								// Rotation either spins at rotationSpeed * t, or faces the
								// movement direction: the initial rotation plus the signed angle
								// from up to the last displacement around rotationNormal.
								if (!playgroundParticles.rotateTowardsDirection) {
									playgroundParticles.playgroundCache.rotation[i] += (playgroundParticles.playgroundCache.rotationSpeed[i] * t);
								} else {
									playgroundParticles.playgroundCache.rotation[i] = playgroundParticles.playgroundCache.initialRotation[i] + SignedAngle(normal, (playgroundParticles.playgroundCache.position[i] - playgroundParticles.playgroundCache.previousParticlePosition[i]), playgroundParticles.rotationNormal);
								}
								
								playgroundParticles.particleCache[i].rotation = playgroundParticles.playgroundCache.rotation[i];
								
								// The current position is stored after every use of the previous
								// one this pass, ready for next pass's bending, stretch and
								// rotation.
								playgroundParticles.playgroundCache.previousParticlePosition[i] = playgroundParticles.playgroundCache.position[i];
								
								// Timer events are sent once per live particle on each pass while
								// a Time event reported true.
								if (hasTimerEvent) {
									playgroundParticles.SendEvent(EVENTTYPEC.Time, i);
								}
							}
							
							// pFrac is age as a fraction of lifetime. Example: birth 10,
							// globalTime 11.5 and lifetime 3 give 0.5, so life becomes 1.5.
							pFrac = (PlaygroundC.globalTime - playgroundParticles.playgroundCache.birth[i]) / playgroundParticles.lifetime;
							
							if (playgroundParticles.playgroundCache.life[i] < playgroundParticles.lifetime) {
								playgroundParticles.playgroundCache.life[i] = playgroundParticles.lifetime * pFrac;
								// Example: lifetime 3 and life 2.95 would leave 0.05, which the
								// clamp raises to 0.1.
								playgroundParticles.particleCache[i].lifetime = Mathf.Clamp(playgroundParticles.lifetime - playgroundParticles.playgroundCache.life[i], 0.1f, playgroundParticles.lifetime); // Makes sure the particle doesnt die before it was supposed to
							} else {
								
								// Without looping, once globalTime passes simulationStarted +
								// lifetime - 0.01 the loop is exceeded. The first particle to
								// reach this is recorded. Emission halts when disableOnDone is set
								// and that particle's age passes two lifetimes.
								if (!playgroundParticles.loop && (PlaygroundC.globalTime > (playgroundParticles.simulationStarted + playgroundParticles.lifetime) - 0.01f)) {
									playgroundParticles.loopExceeded = true;
									if (playgroundParticles.disableOnDone && (playgroundParticles.loopExceededOnParticle == i) && pFrac > 2) {
										playgroundParticles.queueEmissionHalt = true;
									}
									
									if (playgroundParticles.loopExceededOnParticle == -1) {
										playgroundParticles.loopExceededOnParticle = i;
									}
								}
								
								// Death is sent on every pass a particle spends at or past its
								// lifetime, not only once.
								if (hasEvent) {
									playgroundParticles.SendEvent(EVENTTYPEC.Death, i);
								}
								
								// Rebirth waits for the birth delay, stops once the loop is
								// exceeded, and never applies to Script sources. A property-set
								// death time also delays it. A particle that is not reborn is
								// parked at PlaygroundC.initialTargetPosition.
								if ((PlaygroundC.globalTime >= playgroundParticles.playgroundCache.birth[i] + playgroundParticles.playgroundCache.birthDelay[i]) && !playgroundParticles.loopExceeded && playgroundParticles.source != SOURCEC.Script) {
									if (!playgroundParticles.playgroundCache.changedByPropertyDeath[i] || (playgroundParticles.playgroundCache.changedByPropertyDeath[i] && PlaygroundC.globalTime > playgroundParticles.playgroundCache.death[i])) {
										Rebirth(playgroundParticles, i, playgroundParticles.internalRandom02);
									} else {
										playgroundParticles.playgroundCache.position[i] = PlaygroundC.initialTargetPosition;
									}
								} else {
									playgroundParticles.playgroundCache.position[i] = PlaygroundC.initialTargetPosition;
								}
							}
						} else {
							// Particles not flagged for rebirth are parked at the initial target
							// position, both target and current position.
							playgroundParticles.playgroundCache.targetPosition[i] = PlaygroundC.initialTargetPosition;
							playgroundParticles.playgroundCache.position[i] = PlaygroundC.initialTargetPosition;
						}
						
						// The render cache gets positions here unless main-thread syncing copies
						// them at the start of the next frame.
						if (!playgroundParticles.syncPositionsOnMainThread) {
							playgroundParticles.particleCache[i].position = playgroundParticles.playgroundCache.position[i];
						}
					}
				
				}
				
				// Reaching the end clears the non-emission flag and releases isDoneThread, so the
				// next frame may queue a new pass.
				playgroundParticles.cameFromNonEmissionFrame = false;
				playgroundParticles.isDoneThread = true;
				
			});
			
			// Turbulence is queued as separate tasks after the main pass is queued. Each takes the
			// emitter's lock, so it runs before or after that pass, never alongside it. Its changes
			// go to velocity only, so they affect movement in the next pass to run.
			if (!playgroundParticles.onlySourcePositioning && playgroundParticles.turbulenceStrength > 0 && playgroundParticles.turbulenceType != TURBULENCETYPE.None) {
				
				// These locals are captured by the turbulence lambdas. strengthMultiplier stays 1
				// unless lifetime strength is applied. The zeroFix values shift each axis's noise
				// sample by 1, 2 and 3.
				float strengthMultiplier = 1.0f;
				float zeroFixX = 1.0f;
				float zeroFixY = 2.0f;
				float zeroFixZ = 3.0f;
				
				if (playgroundParticles.turbulenceType == TURBULENCETYPE.Simplex) {
					// The simplex generator is created lazily on the main thread before the task
					// that uses it is queued.
					if (playgroundParticles.turbulenceSimplex == null) {
						playgroundParticles.turbulenceSimplex = new SimplexNoise();
					}
					
					PlaygroundC.RunAsync(() => {
						
						lock (playgroundParticles.locker)
						for (int i = 0; i < playgroundParticles.particleCount; i++) {
							// Only particles flagged for rebirth get turbulence. A positive
							// turbulenceTimeScale samples noise with time as a fourth input,
							// otherwise the field is static.
							if (playgroundParticles.playgroundCache.rebirth[i]) {
								if (playgroundParticles.turbulenceTimeScale > 0) {
									if (playgroundParticles.turbulenceApplyLifetimeStrength) {
										strengthMultiplier = playgroundParticles.turbulenceLifetimeStrength.Evaluate(Mathf.Clamp01(playgroundParticles.playgroundCache.life[i] / playgroundParticles.lifetime));
									}
									if (strengthMultiplier > 0) {
										if (!playgroundParticles.axisConstraints.x) {
											// Each axis permutes the coordinate order, so x, y and
											// z read different noise values. The increment is
											// scaled by strength, t and the lifetime multiplier,
											// and constrained axes are left untouched.
											playgroundParticles.playgroundCache.velocity[i].x += (float)(playgroundParticles.turbulenceSimplex.noise((playgroundParticles.playgroundCache.position[i].x + zeroFixX) * playgroundParticles.turbulenceScale, (playgroundParticles.playgroundCache.position[i].y + zeroFixY) * playgroundParticles.turbulenceScale, (playgroundParticles.playgroundCache.position[i].z + zeroFixZ) * playgroundParticles.turbulenceScale, (PlaygroundC.globalTime * playgroundParticles.turbulenceTimeScale))) * playgroundParticles.turbulenceStrength * t * strengthMultiplier;
										}
										if (!playgroundParticles.axisConstraints.y) {
											playgroundParticles.playgroundCache.velocity[i].y += (float)(playgroundParticles.turbulenceSimplex.noise((playgroundParticles.playgroundCache.position[i].y + zeroFixY) * playgroundParticles.turbulenceScale, (playgroundParticles.playgroundCache.position[i].x + zeroFixX) * playgroundParticles.turbulenceScale, (playgroundParticles.playgroundCache.position[i].z + zeroFixZ) * playgroundParticles.turbulenceScale, (PlaygroundC.globalTime * playgroundParticles.turbulenceTimeScale))) * playgroundParticles.turbulenceStrength * t * strengthMultiplier;
										}
										if (!playgroundParticles.axisConstraints.z) {
											playgroundParticles.playgroundCache.velocity[i].z += (float)(playgroundParticles.turbulenceSimplex.noise((playgroundParticles.playgroundCache.position[i].z + zeroFixZ) * playgroundParticles.turbulenceScale, (playgroundParticles.playgroundCache.position[i].x + zeroFixX) * playgroundParticles.turbulenceScale, (playgroundParticles.playgroundCache.position[i].y + zeroFixY) * playgroundParticles.turbulenceScale, (PlaygroundC.globalTime * playgroundParticles.turbulenceTimeScale))) * playgroundParticles.turbulenceStrength * t * strengthMultiplier;
										}
									}
								} else {
									if (strengthMultiplier > 0) {
										if (!playgroundParticles.axisConstraints.x) {
											playgroundParticles.playgroundCache.velocity[i].x += (float)(playgroundParticles.turbulenceSimplex.noise((playgroundParticles.playgroundCache.position[i].x + zeroFixX) * playgroundParticles.turbulenceScale, (playgroundParticles.playgroundCache.position[i].y + zeroFixY) * playgroundParticles.turbulenceScale, (playgroundParticles.playgroundCache.position[i].z + zeroFixZ) * playgroundParticles.turbulenceScale)) * playgroundParticles.turbulenceStrength * t * strengthMultiplier;
										}
										if (!playgroundParticles.axisConstraints.y) {
											playgroundParticles.playgroundCache.velocity[i].y += (float)(playgroundParticles.turbulenceSimplex.noise((playgroundParticles.playgroundCache.position[i].y + zeroFixY) * playgroundParticles.turbulenceScale, (playgroundParticles.playgroundCache.position[i].x + zeroFixX) * playgroundParticles.turbulenceScale, (playgroundParticles.playgroundCache.position[i].z + zeroFixZ) * playgroundParticles.turbulenceScale)) * playgroundParticles.turbulenceStrength * t * strengthMultiplier;
										}
										if (!playgroundParticles.axisConstraints.z) {
											playgroundParticles.playgroundCache.velocity[i].z += (float)(playgroundParticles.turbulenceSimplex.noise((playgroundParticles.playgroundCache.position[i].z + zeroFixZ) * playgroundParticles.turbulenceScale, (playgroundParticles.playgroundCache.position[i].x + zeroFixX) * playgroundParticles.turbulenceScale, (playgroundParticles.playgroundCache.position[i].y + zeroFixY) * playgroundParticles.turbulenceScale)) * playgroundParticles.turbulenceStrength * t * strengthMultiplier;
										}
									}
								}
							}
						}
						
					});
				}
				
				// Perlin turbulence uses 2D noise of time against one position coordinate: z
				// drives x, x drives y, and y drives z. Subtracting 0.5 centres the result near
				// zero, so it pushes both ways.
				if (playgroundParticles.turbulenceType == TURBULENCETYPE.Perlin) {
					PlaygroundC.RunAsync(() => {
						lock (playgroundParticles.locker)
						for (int i = 0; i < playgroundParticles.particleCount; i++) {
							// The strength check is repeated inside the task because the field is
							// read when the task runs, not when it was queued.
							if (playgroundParticles.playgroundCache.rebirth[i] && playgroundParticles.turbulenceStrength > 0) {
								
								if (playgroundParticles.turbulenceApplyLifetimeStrength) {
									strengthMultiplier = playgroundParticles.turbulenceLifetimeStrength.Evaluate(Mathf.Clamp01(playgroundParticles.playgroundCache.life[i] / playgroundParticles.lifetime));
								}
								
								if (strengthMultiplier > 0) {
									if (!playgroundParticles.axisConstraints.x) {
										playgroundParticles.playgroundCache.velocity[i].x += (Mathf.PerlinNoise((PlaygroundC.globalTime * playgroundParticles.turbulenceTimeScale), (playgroundParticles.playgroundCache.position[i].z * playgroundParticles.turbulenceScale)) - 0.5f) * playgroundParticles.turbulenceStrength * t * strengthMultiplier;
									}
									if (!playgroundParticles.axisConstraints.y) {
										playgroundParticles.playgroundCache.velocity[i].y += (Mathf.PerlinNoise((PlaygroundC.globalTime * playgroundParticles.turbulenceTimeScale), (playgroundParticles.playgroundCache.position[i].x * playgroundParticles.turbulenceScale)) - 0.5f) * playgroundParticles.turbulenceStrength * t * strengthMultiplier;
									}
									if (!playgroundParticles.axisConstraints.z) {
										playgroundParticles.playgroundCache.velocity[i].z += (Mathf.PerlinNoise((PlaygroundC.globalTime * playgroundParticles.turbulenceTimeScale), (playgroundParticles.playgroundCache.position[i].y * playgroundParticles.turbulenceScale)) - 0.5f) * playgroundParticles.turbulenceStrength * t * strengthMultiplier;
									}
								}
							}
						}
					});
				}
				
			}
			
		}
		
	}
}
