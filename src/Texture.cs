/*
 * Wraps one OpenGL texture handle and the ways to fill it: an empty render target, an image file
 * or Bitmap, or random noise. Each filler generates a new handle, binds it, sets filtering and
 * wrap, uploads the data, and then unbinds. Bind and GetHandle create a handle on demand when none
 * exists yet.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using OpenTK;
using OpenTK.Graphics.OpenGL4;
using PixelFormat = OpenTK.Graphics.OpenGL4.PixelFormat;

namespace QualaVia.Engine
{
	class Texture
	{
		/// <summary>
		/// Zero means no GL texture yet, since GenTexture never returns 0.
		/// </summary>
		public int handle;

		int width;
		int height;

		/// <summary>
		/// The target used by Bind and the parameter calls; each creation method sets it.
		/// </summary>
		TextureTarget textureTarget = TextureTarget.Texture2D;

		public void SetDefaultTexParams()
		{
			GL.TexParameter(textureTarget, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Linear);
			// Linear filtering with no mipmap mode, so no mip levels need to exist.
			GL.TexParameter(textureTarget, TextureParameterName.TextureMagFilter, (int)TextureMinFilter.Linear);
			GL.TexParameter(textureTarget, TextureParameterName.TextureWrapS, (int)TextureWrapMode.ClampToEdge);
			GL.TexParameter(textureTarget, TextureParameterName.TextureWrapT, (int)TextureWrapMode.ClampToEdge);
		}

		public void SetTexParams(TextureMinFilter filter, TextureWrapMode wrapMode)
		{
			GL.TexParameter(textureTarget, TextureParameterName.TextureMinFilter, (int)filter);
			GL.TexParameter(textureTarget, TextureParameterName.TextureMagFilter, (int)filter);
			GL.TexParameter(textureTarget, TextureParameterName.TextureWrapS, (int)wrapMode);
			GL.TexParameter(textureTarget, TextureParameterName.TextureWrapT, (int)wrapMode);
		}

		public int GetHandle()
		{
			if (handle == 0) { handle = GL.GenTexture(); }
			return handle;
		}

		public void Bind()
		{
			if (handle == 0) { handle = GL.GenTexture(); }
			GL.BindTexture(textureTarget, handle);
		}

		public int CreateRenderTarget(int width, int height, PixelInternalFormat pixelformat = PixelInternalFormat.Rgba, PixelType pixelType = PixelType.UnsignedByte, PixelFormat pixelFormat = PixelFormat.Bgra)
		{
			this.width = width;
			this.height = height;

			textureTarget = TextureTarget.Texture2D;
			handle = GL.GenTexture();

			Bind();
			SetDefaultTexParams();
			// Null data allocates storage of the given size with undefined contents.
			GL.TexImage2D(TextureTarget.Texture2D, 0, pixelformat, width, height, 0, pixelFormat, pixelType, IntPtr.Zero);
			GL.BindTexture(textureTarget, 0);

			return handle;
		}

		public int LoadTexture(TextureTarget textureTarget, string filename)
		{
			this.textureTarget = textureTarget;
			// Disposing releases the image file and its memory once uploaded.
			using (var bitmap = new Bitmap(filename))
				return LoadTexture(textureTarget, bitmap);
		}

		public int LoadTexture(TextureTarget textureTarget, Bitmap bitmap)
		{
			this.textureTarget = textureTarget;
			int id = GL.GenTexture();
			handle = id;
			GL.BindTexture(TextureTarget.Texture2D, id);
			SetDefaultTexParams();
			// Locking as 32bpp RGB gives 4 bytes per pixel, stored as blue, green, red and an
			// unused byte, hence the Bgra upload. The Rgb internal format drops the fourth byte.
			BitmapData bmp_data = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
			width = bitmap.Width;
			height = bitmap.Height;
			GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.Rgb, bmp_data.Width, bmp_data.Height, 0,
				OpenTK.Graphics.OpenGL4.PixelFormat.Bgra, PixelType.UnsignedByte, bmp_data.Scan0);

			bitmap.UnlockBits(bmp_data);

			GL.BindTexture(TextureTarget.Texture2D, 0);
			return handle;
		}

		public void CreateNoiseTexture(int width, int height)
		{
			float[] noiseData = new float[width * height * 4];
			var rand = new Random();
			for (int y = 0; y < height; y++)
			{
				for (int x = 0; x < width; x++)
				{
					// The angle lies in [0, π), so the stored direction is a unit vector whose Y
					// component is never negative.
					double randomAngle = rand.NextDouble() * Math.PI;
					Vector2 randomDirection = new Vector2((float)Math.Cos(randomAngle), (float)Math.Sin(randomAngle));
					float randomX = (float)rand.NextDouble();
					float randomY = (float)rand.NextDouble();
					// Stores four floats per texel in row-major order. For width 4, texel (x 1, y
					// 2) starts at 4 * (2 * 4 + 1) = 36.
					int r = 4 * (y * width + x);
					noiseData[r + 0] = randomDirection[0];
					noiseData[r + 1] = randomDirection[1];
					noiseData[r + 2] = randomX;
					noiseData[r + 3] = randomY;
				}
			}

			this.width = width;
			this.height = height;

			textureTarget = TextureTarget.Texture2D;
			handle = GL.GenTexture();

			Bind();

			// Nearest filtering keeps neighbouring random texels from being blended.
			GL.TexParameter(textureTarget, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Nearest);
			GL.TexParameter(textureTarget, TextureParameterName.TextureMagFilter, (int)TextureMinFilter.Nearest);
			GL.TexParameter(textureTarget, TextureParameterName.TextureWrapS, (int)TextureWrapMode.ClampToEdge);
			GL.TexParameter(textureTarget, TextureParameterName.TextureWrapT, (int)TextureWrapMode.ClampToEdge);
			// Rgba32f keeps the negative X components of the direction, which an unsigned
			// normalized format would clamp to 0.
			GL.TexImage2D<float>(TextureTarget.Texture2D, 0, PixelInternalFormat.Rgba32f, width, height, 0, PixelFormat.Rgba, PixelType.Float, noiseData);
			GL.BindTexture(textureTarget, 0);
		}
	}
}
