using UnityEngine;

namespace ParticlePlayground {
	public enum SOURCEC { State, Transform, WorldObject, SkinnedWorldObject, Script, Paint, Projection }
	
	public enum COLORSOURCEC { Source, LifetimeColor, LifetimeColors }
	
	public enum OVERFLOWMODEC { SourceTransform, World, SourcePoint }
	
	/// <summary>Normalized reflects velocity about the direction to the target, DeltaPosition about the direction to the previous position.</summary>
	public enum VELOCITYBENDINGTYPEC { Normalized, DeltaPosition }
	
	public enum TURBULENCETYPE { None, Simplex, Perlin }
	
	public enum EVENTTYPEC { Time, Death }
	
	public enum EVENTBROADCASTC { Target, EventListeners, Both }
	
	/// <summary>One of the gradients a particle's colour can be drawn from.</summary>
	[System.Serializable]
	public class PlaygroundGradientC {
		public Gradient gradient = new Gradient();
	}
	
	/// <summary>Velocity axes that are held at zero.</summary>
	[System.Serializable]
	public class PlaygroundAxisConstraintsC {
		public bool x, y, z;
	}
	
	/// <summary>A velocity over lifetime, one curve an axis.</summary>
	[System.Serializable]
	public class Vector3AnimationCurveC {
		public AnimationCurve x = new AnimationCurve(), y = new AnimationCurve(), z = new AnimationCurve();
		
		public Vector3 Evaluate(float time) {
			return new Vector3(x.Evaluate(time), y.Evaluate(time), z.Evaluate(time));
		}
	}
}
