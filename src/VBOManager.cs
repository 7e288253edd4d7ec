/*
 * Holds VBOs in a global table by name. Each lookup of a name never added throws
 * KeyNotFoundException.
 */
using System.Collections.Generic;
using OpenTK;
using OpenTK.Graphics.OpenGL;

namespace QualaVia.Engine
{
	static class VBOManager
	{
		static Dictionary<string, VBO> vbos = new Dictionary<string, VBO>();

		public static void Add(string name, VBO vbo)
		{
			vbos[name] = vbo;
		}

		public static VBO Get(string name)
		{
			return vbos[name];
		}

		public static int GetHandle(string name)
		{
			return vbos[name].handle;
		}

		public static void BindBuffer(string name)
		{
			vbos[name].BindBuffer();
		}
	}
}
