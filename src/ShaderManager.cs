/*
 * Caches shaders by name, loading "Shaders/<name>.glsl" on the first Get and watching that folder
 * for writes. The watcher callback runs on another thread and only queues the names of shaders
 * already cached. Update, called from the render thread, reloads the queued shaders, so the GL
 * calls stay on that thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using OpenTK.Graphics.OpenGL4;
using System.Threading;

namespace QualaVia.Engine
{
	class ShaderManager
	{

		static Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();

		static string path = "Shaders/";
		static FileSystemWatcher watcher = null;
		static DateTime lastChange = new DateTime(0);
		static List<string> reloadList = new List<string>();

		/// <summary>
		/// Set by Use; the one-argument Location reads uniforms from this shader.
		/// </summary>
		public static string currentShader = "";

		public static void Add(string name, Shader shader)
		{
			shaders[name] = shader;
		}

		public static Shader Get(string name)
		{
			if (shaders.ContainsKey(name) == false)
			{
				LoadFile(name);
			}

			return shaders[name];
		}

		public static void Use(string name)
		{
			currentShader = name;
			shaders[name].UseProgram();
		}

		public static int Location(string name, string uniform)
		{
			return shaders[name].Location(uniform);
		}

		public static int Location(string uniform)
		{
			return shaders[currentShader].Location(uniform);
		}

		public static void LoadFile(string name)
		{
			// The watcher is created once, on the first load.
			if (watcher == null)
			{
				watcher = new FileSystemWatcher();
				watcher.Path = path;
				watcher.NotifyFilter = NotifyFilters.LastWrite;
				watcher.Changed += OnChanged;
				watcher.EnableRaisingEvents = true;
			}

			if (shaders.ContainsKey(name) == false)
			{
				Add(name, new Shader(path + name + ".glsl"));
			}
		}

		private static void OnChanged(object source, FileSystemEventArgs e)
		{
			var difference = DateTime.Now - lastChange;
			// Duration makes the gap positive even if the clock moved backwards.
			difference = difference.Duration();
			// Repeated events for one save come within 10 ms of the last one and are dropped.
			if (difference.TotalMilliseconds < 10) { return; }

			Thread.Sleep(100);

			lastChange = DateTime.Now;
			// Strips the ".glsl" extension to get back the cache key.
			string name = Path.GetFileNameWithoutExtension(e.Name);

			Console.WriteLine(e.Name + " has changed.");

			// The render thread reads the list in Update.
			lock (reloadList)
			{
				// A changed file with no cached shader of the same name is ignored.
				if (shaders.ContainsKey(name))
				{
					if (reloadList.Contains(name) == false)
					{
						reloadList.Add(name);
					}
				}
			}
		}

		public static void Update()
		{
			lock (reloadList)
			{
				foreach (var shaderName in reloadList)
				{
					// The reload runs under the lock, so the watcher cannot add a name while the
					// list is read and cleared.
					shaders[shaderName].ReloadFromFile();
				}
				reloadList.Clear();
			}
		}
	}
}
