/*
 * Owns a depth-only framebuffer for shadow mapping and an orthographic light camera. Use binds the
 * framebuffer at the shadow size and clears its depth before the shadow pass. UnUse unbinds it,
 * and the caller must restore its own viewport.
 */
using System;
using OpenTK;
using OpenTK.Graphics;
using OpenTK.Graphics.OpenGL4;

namespace QualaVia.Engine
{
	class ShadowMap
	{
		public class Light
		{
			public Matrix4 view;
			public Matrix4 projection;
			public Matrix4 space;
			public Vector3 color;
		}

		FBO fboDepthMap;
		Texture texDepthMap;

		int width, height;
		public Light light = new Light();

		public ShadowMap(int shadowWidth = 1024, int shadowHeight = 1024) {		
			width = shadowWidth;
			height = shadowHeight;

			// Create our Depth Map FBO.
			fboDepthMap = new FBO();
			texDepthMap = new Texture();
			texDepthMap.Bind();
			GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.DepthComponent, shadowWidth, shadowHeight, 0, PixelFormat.DepthComponent, PixelType.Float, IntPtr.Zero);
			texDepthMap.SetTexParams(TextureMinFilter.Nearest, TextureWrapMode.ClampToBorder);
			float[] borderColor = { 1.0f, 1.0f, 1.0f, 1.0f };
			// Samples outside the map read a depth of 1.0, the far plane.
			GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureBorderColor, borderColor);

			fboDepthMap.Bind();
			GL.FramebufferTexture2D(FramebufferTarget.Framebuffer, FramebufferAttachment.DepthAttachment, TextureTarget.Texture2D, texDepthMap.handle, 0);
			// With no color attachment, color drawing and reading are turned off so the
			// framebuffer is complete with depth alone.
			GL.DrawBuffer(DrawBufferMode.None);
			GL.ReadBuffer(ReadBufferMode.None);
			FBO.UnBind();
		}

		public void SetLight(Vector3 position, Vector3 target)
		{
			// Covers a 20 by 20 unit box from 0.1 to 30 units in front of the light.
			light.projection = Matrix4.CreateOrthographic(20f, 20f, 0.1f, 30f);
			light.view = Matrix4.LookAt(position, target, new Vector3(0, 1, 0));
			light.space = light.projection * light.view;
		}

		public void Use() {		
			GL.Viewport(0, 0, width, height);

			fboDepthMap.Bind();

			GL.Clear(ClearBufferMask.DepthBufferBit);
		}

		public void UnUse() {		
			FBO.UnBind();
		}
	}
}
