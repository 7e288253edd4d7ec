/*
 * Keeps a global table that maps names to Texture objects. The Load and Create methods skip a name
 * already present, so the first texture made under a name wins, while CreateNewTexture always
 * replaces the entry. Lookups of a name never added throw KeyNotFoundException.
 */
using System;
using System.Collections.Generic;
using OpenTK;
using OpenTK.Graphics.OpenGL4;
using System.Drawing;


namespace QualaVia.Engine
{
	class TextureManager
	{
		public static Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
		static string path = "Images/";

		public static Texture CreateNewTexture(string name) {
			textures[name] = new Texture();
			// The handle gets no storage here; the caller fills it.
			textures[name].handle = GL.GenTexture();
			return textures[name];
		}

		public static void Load(string name, TextureTarget textureTarget)
		{
			string filename = name;
			// Cuts at the last dot, so "rock.png" becomes the key "rock" while "Images/rock.png"
			// is loaded, and "a.b.png" becomes "a.b". A name with no dot makes Substring throw.
			name = name.Substring(0, name.LastIndexOf("."));
			// The texture is held under the name without its extension.
			if (textures.ContainsKey(name)) { return; }
			Texture texture = new Texture();
			texture.LoadTexture(textureTarget, path+filename);
			textures[name] = texture;
		}

		public static void Load(string name, TextureTarget textureTarget, Bitmap bitmap)
		{
			// This overload keys on the name exactly as given and reads no file.
			if (textures.ContainsKey(name)) { return; }
			Texture texture = new Texture();
			texture.LoadTexture(textureTarget, bitmap);
			textures[name] = texture;
		}

		public static void Load(string name)
		{
			Load(name, TextureTarget.Texture2D);
		}

		public static void Bind(string name) {
			textures[name].Bind();
		}

		public static int GetHandle(string name) {
			return textures[name].handle;
		}

		public static void CreateRenderTarget(string name, int width, int height, PixelInternalFormat pixelformat = PixelInternalFormat.Rgba, PixelType pixelType = PixelType.UnsignedByte, PixelFormat pixelFormat = PixelFormat.Bgra)
		{
			if (textures.ContainsKey(name)) { return; }
			Texture texture = new Texture();
			texture.CreateRenderTarget(width, height, pixelformat, pixelType, pixelFormat);
			textures[name] = texture;
		}

		public static void CreateNoiseTexture(string name, int width, int height)
		{
			if (textures.ContainsKey(name)) { return; }
			Texture texture = new Texture();
			texture.CreateNoiseTexture(width, height);
			textures[name] = texture;
		}

		public static Texture Get(string name) {
			return textures[name];
		}
	}
}
