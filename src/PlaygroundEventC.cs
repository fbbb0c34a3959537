using UnityEngine;
using System;

namespace ParticlePlayground {
	/// <summary>Sends a particle's position, velocity and colour to a target emitter and/or listeners, on its death or every eventTime seconds.</summary>
	[Serializable]
	public class PlaygroundEventC {
		public EVENTTYPEC eventType = EVENTTYPEC.Death;
		public EVENTBROADCASTC broadcastType = EVENTBROADCASTC.Target;
		public PlaygroundParticlesC target;
		public float eventTime = 1;
		public bool initializedTarget;
		float lastTime;
		
		/// <summary>Listeners receive the particle's position, velocity and colour.</summary>
		public event Action<Vector3, Vector3, Color32> particleEvent;
		
		public void Initialize() {
			initializedTarget = target != null;
		}
		
		/// <summary>True once per eventTime of PlaygroundC.globalTime.</summary>
		public bool UpdateTime() {
			if (PlaygroundC.globalTime - lastTime < eventTime) return false;
			lastTime = PlaygroundC.globalTime;
			return true;
		}
		
		public void Send(Vector3 position, Vector3 velocity, Color32 color) {
			if (initializedTarget && broadcastType != EVENTBROADCASTC.EventListeners) {
				target.Emit(position, velocity, color);
			}
			if (broadcastType != EVENTBROADCASTC.Target) {
				particleEvent?.Invoke(position, velocity, color);
			}
		}
	}
}
