/*
 * Creates a GL buffer from an array of vectors, ints or floats and remembers its target and
 * element count. Each typed constructor generates the handle, binds it and uploads the whole array
 * in one call, leaving the buffer bound to its target.
 */
using System;
using OpenTK;
using OpenTK.Graphics.OpenGL4;

namespace QualaVia.Engine
{
	class VBO
	{
		public int handle;
		BufferTarget bufferTarget;
		/// <summary>
		/// Counts elements, not bytes: 100 Vector3 values give 100 here and 1200 bytes on the GPU.
		/// </summary>
		int bufferLength;

		/// <summary>
		/// Leaves the handle at 0 and creates no buffer.
		/// </summary>
		public VBO() {
			
		}

		public VBO(BufferTarget target, Vector4[] data, BufferUsageHint bufferUsageHint = BufferUsageHint.StaticDraw) {
			bufferLength = data.Length;
			bufferTarget = target;
			GL.GenBuffers(1, out handle);
			GL.BindBuffer(target, handle);
			// The byte size is the element count times the element size, so 10 Vector4 values
			// upload 160 bytes.
			GL.BufferData(bufferTarget, (IntPtr)(data.Length * Vector4.SizeInBytes), data, bufferUsageHint);
		}

		public VBO(BufferTarget target, Vector3[] data, BufferUsageHint bufferUsageHint = BufferUsageHint.StaticDraw)
		{
			bufferLength = data.Length;
			bufferTarget = target;
			GL.GenBuffers(1, out handle);
			GL.BindBuffer(target, handle);
			GL.BufferData(bufferTarget, (IntPtr)(data.Length * Vector3.SizeInBytes), data, bufferUsageHint);
		}

		public VBO(BufferTarget target, Vector2[] data, BufferUsageHint bufferUsageHint = BufferUsageHint.StaticDraw)
		{
			bufferLength = data.Length;
			bufferTarget = target;
			GL.GenBuffers(1, out handle);
			GL.BindBuffer(target, handle);
			GL.BufferData(bufferTarget, (IntPtr)(data.Length * Vector2.SizeInBytes), data, bufferUsageHint);
		}

		public VBO(BufferTarget target, int[] data, BufferUsageHint bufferUsageHint = BufferUsageHint.StaticDraw)
		{
			bufferLength = data.Length;
			bufferTarget = target;
			GL.GenBuffers(1, out handle);
			GL.BindBuffer(target, handle);
			GL.BufferData(target, (IntPtr)(data.Length * sizeof(int)), data, bufferUsageHint);
		}

		public VBO(BufferTarget target, float[] data, BufferUsageHint bufferUsageHint = BufferUsageHint.StaticDraw)
		{
			bufferLength = data.Length;
			bufferTarget = target;
			GL.GenBuffers(1, out handle);
			GL.BindBuffer(target, handle);
			GL.BufferData(target, (IntPtr)(data.Length * sizeof(float)), data, bufferUsageHint);
		}

		public int GetBufferLength() {
			return bufferLength;
		}

		public void BindBuffer()
		{
			// Rebinds to the target given at construction, such as the element array target for
			// index data.
			GL.BindBuffer(bufferTarget, handle);
		}
	}
}
