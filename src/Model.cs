/*
 * Loads a model in the glTF 1.0 schema (skins with JointNames and BindShapeMatrix) from a .gltf
 * file and a "buffer_combined.bin" file beside it, then draws it. LoadGLTF builds one Mesh per
 * mesh id and one Bone per skin joint, reading inverse bind matrices straight from the binary
 * buffer, and then links the bones through the node children. Transform, Rotate and Scale
 * premultiply into transform. Draw uploads transform with projectionMatrix and the joint matrices,
 * which it recomputes on each call from the music clock.
 */
using System;
using System.Drawing.Imaging;
using System.Collections.Generic;
using OpenTK;
using OpenTK.Input;
using OpenTK.Graphics;
using OpenTK.Graphics.OpenGL4;
using System.IO;
using QualaVia.Engine;
using Un4seen.Bass;
using Newtonsoft.Json;
using glTFLoader;
using glTFLoader.Schema;

namespace QualaVia.Engine
{
	class Model
	{
		Dictionary<string, Mesh> meshes = new Dictionary<string, Mesh>();
		public BoundingBox bbox = new BoundingBox();

		public Matrix4 transform;
		public Matrix4 rotation;
		public Matrix4 projectionMatrix;

		Dictionary<string, Bone> bones = new Dictionary<string, Bone>();
		Bone rootBone;

		public Shader shader;

		public void LoadGLTF(string filename, Shader shader)
		{
			this.shader = shader;
			// Keeps everything up to and including the last '/', so "models/a.gltf" gives
			// "models/". With no '/' the result is empty and the buffer is read from the working
			// directory.
			string filepath = filename.Substring(0, filename.LastIndexOf('/') + 1);

			var model = Interface.LoadModel(filename);
			byte[] buffer = File.ReadAllBytes(filepath + "buffer_combined.bin");

			foreach (var nodeElement in model.Nodes)
			{
				if (nodeElement.Value.Meshes != null)
				{
					foreach (var mesh in nodeElement.Value.Meshes)
					{
						Mesh newMesh = new Mesh();
						newMesh.LoadGLTF(model.Meshes[mesh], model, buffer, shader);
						meshes[mesh] = newMesh;
					}
				}

				if (nodeElement.Value.Skeletons != null)
				{
					foreach (var skeleton in nodeElement.Value.Skeletons)
					{
						Console.WriteLine("Skeleton: " + skeleton);
					}
				}

				if (nodeElement.Value.Skin != null)
				{
					var skin = model.Skins[nodeElement.Value.Skin];

					int indexJoints = 0;
					foreach (var nodeJoint in skin.JointNames)
					{
						Bone newBone = new Bone();
						newBone.LoadFromGLTF(nodeJoint, model, buffer);

						var inverseMatrixAccessor = model.Accessors[skin.InverseBindMatrices];
						// A stride of 0 means the 64-byte matrices are tightly packed.
						int stride = inverseMatrixAccessor.ByteStride != 0 ? inverseMatrixAccessor.ByteStride : 64;
						// Each joint's inverse bind matrix is found by its index in JointNames,
						// counted from the accessor's start in the buffer view times its stride.
						int address = model.BufferViews[inverseMatrixAccessor.BufferView].ByteOffset + inverseMatrixAccessor.ByteOffset + stride * indexJoints;

						int y = 0;
						int x = 0;
						// Each pass reads four floats (16 bytes) into row x, so a 64-byte stride
						// fills rows 0 to 3. glTF stores matrices column by column, so each glTF
						// column lands in a row of the OpenTK matrix.
						for (int i = address; i < address + stride; i += sizeof(float) * 4)
						{
							newBone.inverseBindMatrice[x, y++] = BitConverter.ToSingle(buffer, i + 0);
							newBone.inverseBindMatrice[x, y++] = BitConverter.ToSingle(buffer, i + 4);
							newBone.inverseBindMatrice[x, y++] = BitConverter.ToSingle(buffer, i + 8);
							newBone.inverseBindMatrice[x, y++] = BitConverter.ToSingle(buffer, i + 12);
							y = 0;
							x++;
						}

						// Bind shape matrix
						newBone.bindShapeMatrix = new Matrix4();
						for (x = 0; x < 4; x++)
						{
							for (y = 0; y < 4; y++)
							{
								// Uses the same layout as above, with floats 0 to 3 filling row 0.
								// Every joint of the skin receives the same bind shape matrix.
								newBone.bindShapeMatrix[x, y] = skin.BindShapeMatrix[x * 4 + y];
							}
						}

						indexJoints++;
						bones[nodeJoint] = newBone;
					}
				}
			}

			// This second pass runs after every bone exists, so a child joint is linked whatever
			// the node order.
			if (model.Skins != null)
			{
				foreach (var skin in model.Skins)
				{
					foreach (var joint in skin.Value.JointNames)
					{
						if (bones.ContainsKey(joint))
						{
							var jointNode = model.Nodes[joint];
							foreach (var child in jointNode.Children)
							{
								// A child that is not a joint, such as an attached mesh, has no bone.
								if (bones.ContainsKey(child))
									bones[joint].AddChild(bones[child]);
							}
						}
					}
				}
			}

			CalculateBoundingBox();
		}

		public void CalculateBoundingBox()
		{
			foreach (var mesh in meshes.Values)
			{
				bbox.CompareAndChange(mesh.bbox);
			}
		}

		public void Transform(float x, float y, float z)
		{
			Matrix4 translationMatrix;
			Matrix4.CreateTranslation(x, y, z, out translationMatrix);
			// Premultiplies, so transform becomes T * transform. With OpenTK's row vectors, the
			// newest call acts first on vertices, in the model's local space.
			Matrix4.Mult(ref translationMatrix, ref transform, out transform);
		}

		public void Rotate(float x, float y, float z)
		{
			Matrix4 rotateMatrix;

			// Applies X, then Y, then Z, each premultiplied, which gives Rz * Ry * Rx * transform.
			// Angles are in radians, and a zero angle is skipped.
			if (x != 0) { Matrix4.CreateRotationX(x, out rotateMatrix); Matrix4.Mult(ref rotateMatrix, ref transform, out transform); }
			if (y != 0) { Matrix4.CreateRotationY(y, out rotateMatrix); Matrix4.Mult(ref rotateMatrix, ref transform, out transform); }
			if (z != 0) { Matrix4.CreateRotationZ(z, out rotateMatrix); Matrix4.Mult(ref rotateMatrix, ref transform, out transform); }
		}

		public void Scale(float x, float y, float z)
		{
			Matrix4 scaleMatrix;
			Matrix4.CreateScale(x, y, z, out scaleMatrix);
			Matrix4.Mult(ref scaleMatrix, ref transform, out transform);
		}

		Matrix4[] ComputeJointMatrices()
		{
			var matrices = new Matrix4[bones.Count];
			var i = 0;
			foreach (var bone in bones.Values)
			{
				// The pose time is the music position in seconds divided by 4, so the animation
				// advances at a quarter of playback time.
				Matrix4 pose = bone.GetTransformation(Time.GetNowFloat() / 4.0f);

				// The product order is bind shape, then inverse bind, then the animated pose.
				// Array indices follow the enumeration order of bones.
				matrices[i] = bone.bindShapeMatrix * bone.inverseBindMatrice * pose;
				i++;
			}
			shader.SetMatrix(matrices, "u_joint_matrix");
			return matrices;
		}

		public void Draw()
		{
			shader.UseProgram();
			shader.SetMatrix(transform, "modelview_matrix");
			shader.SetMatrix(projectionMatrix, "projection_matrix");

			ComputeJointMatrices();

			foreach (var mesh in meshes.Values)
			{
				mesh.Draw(PrimitiveType.Triangles);
			}
		}

		public void DrawQueue(PrimitiveType primitiveType)
		{
			// Neither selects the program nor uploads the model or projection matrices; that is
			// left to the caller. Joint matrices are uploaded only when bones exist.
			if (bones.Count > 0) { ComputeJointMatrices(); }
			foreach (var mesh in meshes.Values)
			{
				mesh.DrawQueue(primitiveType);
			}
		}
	}
}
