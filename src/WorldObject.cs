using UnityEngine;
using System;

namespace ParticlePlayground {
	/// <summary>A scene mesh whose vertices are a source.</summary>
	[Serializable]
	public class WorldObject {
		public GameObject gameObject;
		public Transform transform;
		public Mesh mesh;
		public int cachedId;
		public bool updateNormals;
		public Vector3[] vertexPositions = new Vector3[0], normals = new Vector3[0];
		
		/// <summary>Re-reads the mesh's vertices, and its normals when updateNormals is set.</summary>
		public virtual void Update() {
			vertexPositions = mesh.vertices;
			if (updateNormals) normals = mesh.normals;
		}
	}
	
	/// <summary>A skinned scene mesh whose vertices, posed by its bones in world space, are a source.</summary>
	[Serializable]
	public class SkinnedWorldObject : WorldObject {
		public int downResolution = 1;
		public Transform[] bones = new Transform[0];
		Vector3[] meshVertices = new Vector3[0], meshNormals = new Vector3[0];
		BoneWeight[] weights = new BoneWeight[0];
		Matrix4x4[] boneMatrices = new Matrix4x4[0];
		
		/// <summary>Re-reads the mesh on the main thread.</summary>
		public void MeshUpdate() {
			meshVertices = mesh.vertices;
			meshNormals = mesh.normals;
			weights = mesh.boneWeights;
		}
		
		/// <summary>Takes each bone's local-to-world matrix times its bind pose on the main thread.</summary>
		public void BoneUpdate() {
			Matrix4x4[] matrices = new Matrix4x4[bones.Length];
			for (int b = 0; b < bones.Length; b++) {
				matrices[b] = bones[b].localToWorldMatrix * mesh.bindposes[b];
			}
			boneMatrices = matrices;
		}
		
		/// <summary>Poses every vertex and normal in world space from its bone weights.</summary>
		public override void Update() {
			Vector3[] positions = new Vector3[meshVertices.Length], posedNormals = new Vector3[meshVertices.Length];
			for (int v = 0; v < meshVertices.Length; v++) {
				BoneWeight w = weights[v];
				int[] index = { w.boneIndex0, w.boneIndex1, w.boneIndex2, w.boneIndex3 };
				float[] weight = { w.weight0, w.weight1, w.weight2, w.weight3 };
				for (int k = 0; k < 4; k++) {
					if (weight[k] == 0) continue;
					positions[v] += boneMatrices[index[k]].MultiplyPoint3x4(meshVertices[v]) * weight[k];
					posedNormals[v] += boneMatrices[index[k]].MultiplyVector(meshNormals[v]) * weight[k];
				}
				posedNormals[v] = posedNormals[v].normalized;
			}
			vertexPositions = positions;
			normals = posedNormals;
		}
	}
}
