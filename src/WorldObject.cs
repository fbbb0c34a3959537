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
			void Pose(int v, int bone, float weight) {
				if (weight == 0) return;
				positions[v] += boneMatrices[bone].MultiplyPoint3x4(meshVertices[v]) * weight;
				posedNormals[v] += boneMatrices[bone].MultiplyVector(meshNormals[v]) * weight;
			}
			for (int v = 0; v < meshVertices.Length; v++) {
				BoneWeight w = weights[v];
				Pose(v, w.boneIndex0, w.weight0);
				Pose(v, w.boneIndex1, w.weight1);
				Pose(v, w.boneIndex2, w.weight2);
				Pose(v, w.boneIndex3, w.weight3);
				posedNormals[v] = posedNormals[v].normalized;
			}
			vertexPositions = positions;
			normals = posedNormals;
		}
	}
}
