/*
 * Keeps a particle's state as parallel arrays, one array per field, all of length count. Index p
 * in every array describes the same particle p. The emitter's Start replaces this with a cache
 * sized to particleCount. Every entry starts at zero, false or the default colour.
 */
using UnityEngine;

namespace ParticlePlayground {
	/// <summary>The per-particle state of one emitter, one entry per particle.</summary>
	public class PlaygroundCache {
		public float[] size, initialSize, rotation, initialRotation, rotationSpeed;
		public float[] life, birth, birthDelay, death, maskAlpha;
		public bool[] rebirth, isMasked;
		/// <summary>
		/// These flags are set when a property manipulator changes a particle's colour or size, or
		/// forces its death. Rebirth clears all five.
		/// </summary>
		public bool[] changedByPropertyColor, changedByPropertyColorLerp, changedByPropertyColorKeepAlpha, changedByPropertySize, changedByPropertyDeath;
		public int[] lifetimeColorId;
		public Color32[] color, initialColor, scriptedColor;
		public Vector3[] position, previousParticlePosition, collisionParticlePosition, velocity;
		public Vector3[] targetPosition, previousTargetPosition, targetDirection;
		/// <summary>
		/// initialLocalVelocity and scatterPosition are drawn once per particle in Start and kept
		/// across lives.
		/// </summary>
		public Vector3[] initialLocalVelocity, scatterPosition, localSpaceMovementCompensation;
		
		/// <summary>
		/// A count of zero gives empty arrays, as the emitter's field initializer uses before
		/// Start.
		/// </summary>
		public PlaygroundCache(int count) {
			size = new float[count]; initialSize = new float[count]; rotation = new float[count]; initialRotation = new float[count]; rotationSpeed = new float[count];
			life = new float[count]; birth = new float[count]; birthDelay = new float[count]; death = new float[count]; maskAlpha = new float[count];
			rebirth = new bool[count]; isMasked = new bool[count];
			changedByPropertyColor = new bool[count]; changedByPropertyColorLerp = new bool[count]; changedByPropertyColorKeepAlpha = new bool[count]; changedByPropertySize = new bool[count]; changedByPropertyDeath = new bool[count];
			lifetimeColorId = new int[count];
			color = new Color32[count]; initialColor = new Color32[count]; scriptedColor = new Color32[count];
			position = new Vector3[count]; previousParticlePosition = new Vector3[count]; collisionParticlePosition = new Vector3[count]; velocity = new Vector3[count];
			targetPosition = new Vector3[count]; previousTargetPosition = new Vector3[count]; targetDirection = new Vector3[count];
			initialLocalVelocity = new Vector3[count]; scatterPosition = new Vector3[count]; localSpaceMovementCompensation = new Vector3[count];
		}
	}
}
