/*
 * Stores VAOs by name. Get logs the miss and returns null for an unknown name instead of throwing.
 */
using System;
using System.Collections.Generic;

namespace QualaVia.Engine
{
	class VAOManager
	{
		Dictionary<string, VAO> vaos = new Dictionary<string, VAO>();

		public void Add(string name, VAO vao) {
			vaos[name] = vao;
		}

		public VAO Get(string name) {
			if (vaos.ContainsKey(name)) { return vaos[name]; }
			Console.WriteLine("VAO " + name + " not found.");
			return null;
		}
	}
}
