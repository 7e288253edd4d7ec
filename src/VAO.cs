/*
 * Wraps a vertex array object and gives each named attribute the next slot in order. Each
 * attribute is read from its own tightly packed buffer and bound to its name in the attached
 * shader.
 */
using System;
using System.Collections.Generic;
using OpenTK;
using OpenTK.Graphics.OpenGL4;

namespace QualaVia.Engine
{
	class VAO
	{
		int handle;
		Shader shader = null;

		Dictionary<string, VBO> vbos = new Dictionary<string, VBO>();
		Dictionary<string, int> vertexAttribs = new Dictionary<string, int>();

		/// <summary>
		/// The next free attribute index, counting from 0 in each VAO.
		/// </summary>
		int currentAttribId = 0;

		public VAO() {
			
			GL.GenVertexArrays(1, out handle);
		}

		public VAO(Shader shader) {
			
			GL.GenVertexArrays(1, out handle);
			AddShader(shader);
		}

		private void AddVBO(int num, string name, VBO vbo) {
			vbos[name] = vbo;
		}

		public void AddShader(Shader shader)
		{
			this.shader = shader;
		}

		public void Bind()
		{
			GL.BindVertexArray(handle);
		}

		public void AddVertexAttrib(string name, VBO vbo, int size, VertexAttribPointerType type, bool normalized = true, int offset = 0)
		{
			// The stride is one element in bytes, so the data must be tightly packed: 3 Floats
			// give 12 and 2 HalfFloats give 4. Types not listed keep a stride equal to size.
			int stride = size;
			switch (type)
			{
				case VertexAttribPointerType.Float: stride = size * 4; break;
				case VertexAttribPointerType.HalfFloat: stride = size * 4 / 2; break;
				case VertexAttribPointerType.Double: stride = size * 8; break;
				case VertexAttribPointerType.Byte:
				case VertexAttribPointerType.UnsignedByte: stride = size; break;
				case VertexAttribPointerType.Int:
				case VertexAttribPointerType.UnsignedInt: stride = size * 4; break;
				case VertexAttribPointerType.Short:
				case VertexAttribPointerType.UnsignedShort: stride = size * 2; break;
			}
			if (shader == null) { Console.WriteLine("Shader is null."); }
			// These calls record into whichever VAO is bound, so Bind must come first.
			GL.EnableVertexAttribArray(currentAttribId);
			vbo.BindBuffer();
			vertexAttribs[name] = currentAttribId;
			GL.VertexAttribPointer(currentAttribId, size, type, normalized, stride, offset);
			// A bound location only takes effect at the program's next link.
			GL.BindAttribLocation(shader.Handle(), currentAttribId, name);
			currentAttribId++;
		}

	}
}
