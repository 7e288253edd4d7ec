using System;
using System.Collections.Generic;
using OpenTK;
using glTFLoader.Schema;

namespace QualaVia.Engine
{
	/// <summary>
	/// One joint of a skin: its rest transform, the keyframes that animate it and its place in the
	/// bone tree.
	/// </summary>
	class Bone
	{
		public Matrix4 inverseBindMatrice;
		public Matrix4 bindShapeMatrix;

		Bone parent;

		// Per path (translation, rotation, scale): the rest value and, when animated, the key
		// times and values. Rotations are quaternions in x, y, z, w.
		Dictionary<string, Vector4> rest = new Dictionary<string, Vector4>
		{
			{ "translation", Vector4.Zero }, { "rotation", new Vector4(0, 0, 0, 1) }, { "scale", Vector4.One }
		};
		Dictionary<string, float[]> keyTimes = new Dictionary<string, float[]>();
		Dictionary<string, Vector4[]> keyValues = new Dictionary<string, Vector4[]>();

		public void LoadFromGLTF(string nodeId, Gltf model, byte[] buffer)
		{
			var node = model.Nodes[nodeId];
			if (node.Matrix != null)
			{
				// Element x * 4 + y goes to row x, column y, as Model reads the skin's matrices.
				Matrix4 matrix = new Matrix4();
				for (int i = 0; i < 16; i++) { matrix[i / 4, i % 4] = node.Matrix[i]; }
				rest["translation"] = new Vector4(matrix.ExtractTranslation());
				rest["rotation"] = ToVector(matrix.ExtractRotation());
				rest["scale"] = new Vector4(matrix.ExtractScale());
			}
			if (node.Translation != null) { rest["translation"] = new Vector4(node.Translation[0], node.Translation[1], node.Translation[2], 0); }
			if (node.Rotation != null) { rest["rotation"] = new Vector4(node.Rotation[0], node.Rotation[1], node.Rotation[2], node.Rotation[3]); }
			if (node.Scale != null) { rest["scale"] = new Vector4(node.Scale[0], node.Scale[1], node.Scale[2], 0); }

			if (model.Animations == null) { return; }
			foreach (var animation in model.Animations.Values)
			{
				foreach (var channel in animation.Channels)
				{
					if (channel.Target.Id != nodeId) { continue; }
					var sampler = animation.Samplers[channel.Sampler];
					float[] times = Read(model, buffer, animation.Parameters[sampler.Input]);
					float[] values = Read(model, buffer, animation.Parameters[sampler.Output]);
					int size = values.Length / times.Length;
					var keys = new Vector4[times.Length];
					for (int k = 0; k < keys.Length; k++)
					{
						keys[k] = new Vector4(values[k * size], values[k * size + 1], values[k * size + 2], size == 4 ? values[k * size + 3] : 0);
					}
					keyTimes[channel.Target.Path] = times;
					keyValues[channel.Target.Path] = keys;
				}
			}
		}

		/// <summary>
		/// Reads an accessor's floats, its components one after another.
		/// </summary>
		static float[] Read(Gltf model, byte[] buffer, string accessorId)
		{
			var accessor = model.Accessors[accessorId];
			int size = accessor.Type == Accessor.TypeEnum.VEC4 ? 4 : accessor.Type == Accessor.TypeEnum.VEC3 ? 3 : 1;
			int offset = model.BufferViews[accessor.BufferView].ByteOffset + accessor.ByteOffset;
			float[] data = new float[accessor.Count * size];
			// A stride of 0 means the elements are tightly packed.
			int stride = accessor.ByteStride != 0 ? accessor.ByteStride : 4 * size;
			for (int i = 0; i < data.Length; i++)
			{
				data[i] = BitConverter.ToSingle(buffer, offset + stride * (i / size) + 4 * (i % size));
			}
			return data;
		}

		public void AddChild(Bone child)
		{
			child.parent = this;
		}

		/// <summary>
		/// Keys are interpolated linearly, rotations by slerp; the first and last keys hold
		/// outside their range.
		/// </summary>
		Vector4 Sample(string path, float time)
		{
			if (!keyTimes.ContainsKey(path)) { return rest[path]; }
			float[] times = keyTimes[path];
			Vector4[] keys = keyValues[path];
			int k = 0;
			while (k < times.Length - 1 && times[k + 1] <= time) { k++; }
			if (time <= times[0] || k == times.Length - 1) { return keys[k]; }
			float amount = (time - times[k]) / (times[k + 1] - times[k]);
			if (path == "rotation")
			{
				return ToVector(Quaternion.Slerp(new Quaternion(keys[k].Xyz, keys[k].W), new Quaternion(keys[k + 1].Xyz, keys[k + 1].W), amount));
			}
			return Vector4.Lerp(keys[k], keys[k + 1], amount);
		}

		static Vector4 ToVector(Quaternion q)
		{
			return new Vector4(q.Xyz, q.W);
		}

		/// <summary>
		/// Scale, rotation and translation in OpenTK's row-vector order, then the parent's pose, so
		/// a child follows its parent.
		/// </summary>
		public Matrix4 GetTransformation(float time)
		{
			Vector4 s = Sample("scale", time), r = Sample("rotation", time), t = Sample("translation", time);
			Matrix4 local = Matrix4.CreateScale(s.Xyz) * Matrix4.CreateFromQuaternion(new Quaternion(r.Xyz, r.W)) * Matrix4.CreateTranslation(t.Xyz);
			return parent == null ? local : local * parent.GetTransformation(time);
		}
	}
}
