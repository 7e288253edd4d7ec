using System;
using OpenTK;
using OpenTK.Graphics;
using OpenTK.Graphics.OpenGL4;
using OpenTK.Input;
using QualaVia.Engine;

namespace QualaVia.Demo
{
	/// <summary>
	/// The demo's window: loads the scene, then each frame draws the shadow map, the G-buffer and
	/// the deferred composition; the soundtrack's position is the animation clock.
	/// </summary>
	class Qualavia : GameWindow
	{
		public static int width = 1280;
		public static int height = 720;

		DeferredRender deferredRender;
		ShadowMap shadowMap;
		Camera camera = new Camera();
		Model model = new Model();
		Mesh floor = new Mesh();
		RenderQueue queue = new RenderQueue();
		bool paused = false;

		public Qualavia() : base(width, height, GraphicsMode.Default, "Qualavia", GameWindowFlags.Default, DisplayDevice.Default, 3, 3, GraphicsContextFlags.Default)
		{
		}

		protected override void OnLoad(EventArgs e)
		{
			Music.Load("Music/soundtrack.wav");
			Music.Play();

			deferredRender = new DeferredRender(width, height);
			shadowMap = new ShadowMap();

			Shader shader = ShaderManager.Get("deferred_pass1");
			model.LoadGLTF("Models/Arm/Arm.gltf", shader);
			// The floor's top face is at y = 0, where the model stands.
			floor.shader = shader;
			floor.GenerateCube(new Vector3(6, 1, 6), Mesh.Anchor.Center, Mesh.Anchor.Top, Mesh.Anchor.Center);

			camera.CreatePerspectiveFieldOfView(50, 0.1f, 50f);
			camera.LookAt(new Vector3(2.5f, 2.5f, 4f), (model.bbox.min + model.bbox.max) / 2, Vector3.UnitY);

			queue.Start();
			queue.Shader(shader);
			queue.Model(model);
			queue.CamUniforms(camera);
			queue.End();
			// The floor has no material: drawn after the model, it takes the model's texture.
			queue.Start();
			queue.Shader(shader);
			queue.Mesh(floor);
			queue.CamUniforms(camera);
			queue.End();
		}

		protected override void OnKeyDown(KeyboardKeyEventArgs e)
		{
			if (e.Key == Key.Space)
			{
				if (paused) { Music.Play(); } else { Music.Pause(); }
				paused = !paused;
			}
			if (e.Key == Key.Left) { Music.SetPosition(Math.Max(0, Time.nowf() - 2)); }
			if (e.Key == Key.Right) { Music.SetPosition(Time.nowf() + 2); }
			if (e.Key == Key.Escape)
			{
				Music.Stop(0);
				Exit();
			}
		}

		protected override void OnRenderFrame(FrameEventArgs e)
		{
			ShaderManager.Update();
			GL.Enable(EnableCap.DepthTest);
			// Pass 2 reads a linear depth still cleared to 0 as nothing drawn.
			GL.ClearColor(0, 0, 0, 0);

			// Depth from the light: its matrices stand in for the camera's.
			shadowMap.SetLight(new Vector3(4, 8, 3), Vector3.Zero);
			shadowMap.Use();
			queue.Uniform("modelview_matrix", shadowMap.light.view);
			queue.Uniform("projection_matrix", shadowMap.light.projection);
			queue.OverrideShader(ShaderManager.Get("depth"));
			queue.Render();
			shadowMap.UnUse();
			GL.Viewport(0, 0, width, height);

			deferredRender.StartPrePass();
			GL.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit);
			queue.OverrideShader(null);
			queue.CamUniforms(camera);
			queue.Render();
			FBO.UnBind();

			GL.Disable(EnableCap.DepthTest);
			deferredRender.Draw(camera);
			SwapBuffers();
		}

		static void Main()
		{
			using (var window = new Qualavia())
			{
				window.Run(30);
			}
		}
	}
}
