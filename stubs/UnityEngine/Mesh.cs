// A plain stand-in for the Unity engine (not Unity's code): pixel and mesh storage and the
// components that hold meshes, with only the members that the project and its example call.

namespace UnityEngine {
	public struct Vector2 {
		public float x, y;
		
		public Vector2(float x, float y) { this.x = x; this.y = y; }
	}
	
	public class Texture2D : Object {
		public readonly int width, height;
		Color32[] pixels;
		
		public Texture2D(int width, int height) {
			this.width = width;
			this.height = height;
			pixels = new Color32[width * height];
		}
		
		// Row by row from the bottom left, as the engine keeps them.
		public Color32[] GetPixels32() { return (Color32[])pixels.Clone(); }
		public void SetPixels32(Color32[] colors) { pixels = (Color32[])colors.Clone(); }
	}
	
	public struct BoneWeight {
		public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
		public float weight0, weight1, weight2, weight3;
	}
	
	public class Mesh : Object {
		public Vector3[] vertices = new Vector3[0];
		public Vector3[] normals = new Vector3[0];
		public Vector2[] uv = new Vector2[0];
		public BoneWeight[] boneWeights = new BoneWeight[0];
		public Matrix4x4[] bindposes = new Matrix4x4[0];
	}
	
	public class MeshFilter : Component {
		public Mesh sharedMesh;
	}
	
	public class SkinnedMeshRenderer : Component {
		public Mesh sharedMesh;
		public Transform[] bones = new Transform[0];
	}
}
