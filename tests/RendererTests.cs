/*
 * Checks the renderer's parts on the shared hidden context, each test drawing into a target and
 * reading its pixels back as floats. Queue builds a RenderQueue with one item per mesh, all given
 * the same modelview and projection. The tests render that queue into the G-buffer or the shadow
 * map, or through Compose into a plain texture that DeferredRender.Draw fills. Brightness then
 * maps a world point through the camera to a pixel of such a composed image. The shader test
 * rewrites a file under Shaders and polls ShaderManager.Update until the edit shows.
 */
using System;
using System.IO;
using System.Threading;
using OpenTK;
using OpenTK.Graphics.OpenGL4;
using Xunit;

namespace QualaVia.Engine.Tests
{
    [Collection("GL")]
    public class RendererTests
    {
        GLWindow gl;
        /// <summary>
        /// Makes the shared context current on this thread before any test issues GL calls.
        /// </summary>
        public RendererTests(GLWindow gl) { this.gl = gl; gl.Use(); }

        /// <summary>
        /// Centred in x and z; anchorY sets how the cube sits against y = 0, as the demo's floor
        /// uses Top to put its top face there.
        /// </summary>
        static Mesh Cube(Vector3 size, Mesh.Anchor anchorY)
        {
            var cube = new Mesh();
            cube.shader = ShaderManager.Get("deferred_pass1");
            cube.GenerateCube(size, Mesh.Anchor.Center, anchorY, Mesh.Anchor.Center);
            return cube;
        }

        /// <summary>
        /// Each mesh becomes its own Start to End item with its own shader, so every item carries
        /// both matrices.
        /// </summary>
        static RenderQueue Queue(Matrix4 modelview, Matrix4 projection, params Mesh[] meshes)
        {
            var queue = new RenderQueue();
            foreach (var mesh in meshes)
            {
                queue.Start();
                queue.Shader(mesh.shader);
                queue.Mesh(mesh);
                queue.Uniform("modelview_matrix", modelview);
                queue.Uniform("projection_matrix", projection);
                queue.End();
            }
            return queue;
        }

        [Fact]
        public void CubeCoversItsOutlineAndNothingElse()
        {
            var render = new DeferredRender(160, 90);
            // Seen along its diagonal, a unit cube covers a hexagon of area sqrt(3); at 40 pixels a
            // unit that is 2771 pixels.
            var queue = Queue(Matrix4.LookAt(new Vector3(3, 3, 3), Vector3.Zero, Vector3.UnitY), Matrix4.CreateOrthographic(4, 2.25f, 0.1f, 20), Cube(Vector3.One, Mesh.Anchor.Center));
            render.StartPrePass();
            GL.Enable(EnableCap.DepthTest);
            GL.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit);
            queue.Render();
            int covered = 0;
            // Counts the pixels whose depth fell below 1, that is every pixel a face reached.
            foreach (float depth in GLWindow.Read(PixelFormat.DepthComponent, 0, 0, 160, 90))
                if (depth < 1) covered++;
            FBO.UnBind();
            // The range allows for rasterized edges around the exact 2771.
            Assert.InRange(covered, 2700, 2850);

            // Anchored by its top, the cube's normals still point out from its own centre.
            var normals = new Vector3[8];
            // Only positions move with the anchor: Top shifts them down by half the height, while
            // the second vertex's normal stays its offset from the cube's centre, unnormalized.
            GL.BindBuffer(BufferTarget.CopyReadBuffer, Cube(Vector3.One, Mesh.Anchor.Top).normal.handle);
            GL.GetBufferSubData(BufferTarget.CopyReadBuffer, IntPtr.Zero, (IntPtr)(8 * Vector3.SizeInBytes), normals);
            Assert.Equal(new Vector3(-0.5f, 0.5f, -0.5f), normals[1]);
        }

        [Fact]
        public void CameraKeepsItsDepthRange()
        {
            var camera = new Camera();
            Matrix4 projection = camera.CreatePerspectiveFieldOfView(60, 0.5f, 20);
            Assert.Equal(0.5f, camera.zNear);
            // A point at 0.7 in front lies inside the depth range, one at 0.4 in front does not.
            Vector4 inside = new Vector4(0, 0, -0.7f, 1) * projection;
            Vector4 outside = new Vector4(0, 0, -0.4f, 1) * projection;
            // With near 0.5 and far 20, z = -0.7 gives a clip z of -0.290 over w 0.7, about -0.41;
            // z = -0.4 gives -0.605 over w 0.4, about -1.51.
            Assert.InRange(inside.Z / inside.W, -1, 1);
            Assert.True(outside.Z / outside.W < -1);
        }

        /// <summary>
        /// Draws the meshes into the G-buffer and composes them into a texture, read back as RGB.
        /// </summary>
        static float[] Compose(DeferredRender render, Camera camera, params Mesh[] meshes)
        {
            var queue = Queue(camera.transformMatrix, camera.projectionMatrix, meshes);
            render.StartPrePass();
            // Meshes without a material draw with the texture that is bound.
            TextureManager.Load("arm.png");
            TextureManager.Bind("arm");
            GL.Enable(EnableCap.DepthTest);
            GL.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit);
            queue.Render();
            // The composition draws with the depth test off, as the demo's frame does.
            GL.Disable(EnableCap.DepthTest);
            // A fresh FBO with a 160 by 90 target keeps the composed image off the window; Read
            // takes it from that FBO's attachment 0.
            var target = new FBO();
            target.Bind();
            target.AttachColor(0, new Texture().CreateRenderTarget(160, 90));
            render.Draw(camera);
            float[] pixels = GLWindow.Read(PixelFormat.Rgb, 0, 0, 160, 90);
            FBO.UnBind();
            return pixels;
        }

        static float Brightness(float[] pixels, Camera camera, Vector3 point)
        {
            // Row vectors times view, then projection, as OpenTK's matrices expect; x and y
            // divided by w run from -1 to 1 and become columns 0 to 160 and rows 0 to 90, so (0,
            // 0) lands on pixel (80, 45).
            Vector4 clip = new Vector4(point, 1) * camera.transformMatrix * camera.projectionMatrix;
            int x = (int)((clip.X / clip.W + 1) * 80), y = (int)((clip.Y / clip.W + 1) * 45);
            // Rows run from the bottom, three floats a pixel, as Read returns them; the result is
            // the sum of R, G and B.
            int i = (y * 160 + x) * 3;
            return pixels[i] + pixels[i + 1] + pixels[i + 2];
        }

        [Fact]
        public void ComposesLitImageDarkenedWhereSurfacesMeet()
        {
            var render = new DeferredRender(160, 90);
            var camera = new Camera();
            camera.CreatePerspectiveFieldOfView(50, 0.1f, 50);
            camera.LookAt(new Vector3(0, 6, 4), new Vector3(0, 3, 0), Vector3.UnitY);
            // A block whose top is at y = 3, alone and with a pillar rising from its middle.
            Mesh block = Cube(new Vector3(6, 6, 6), Mesh.Anchor.Center);
            float[] open = Compose(render, camera, block);
            float[] corner = Compose(render, camera, block, Cube(new Vector3(1, 8, 1), Mesh.Anchor.Center));

            // Pixel (80, 89), the middle of the top row, is taken as background.
            float background = open[(89 * 160 + 80) * 3];
            // A point on the block's top 0.6 from its centre, which must stand out from the
            // background by more than 0.1.
            float floor = Brightness(open, camera, new Vector3(0.6f, 3, 0));
            Assert.True(floor > background + 0.1f, floor + " " + background);
            // The pillar's faces lie 0.5 from the centre, so the same point sits 0.1 from where
            // pillar and block meet and must lose over a tenth of its brightness.
            Assert.True(Brightness(corner, camera, new Vector3(0.6f, 3, 0)) < floor * 0.9f);
        }

        [Fact]
        public void ShadowMapHoldsDepthFromTheLight()
        {
            var shadowMap = new ShadowMap();
            // The light stands almost straight above the origin, looking down at the cube.
            shadowMap.SetLight(new Vector3(0, 10, 0.01f), Vector3.Zero);
            var queue = Queue(shadowMap.light.view, shadowMap.light.projection, Cube(Vector3.One, Mesh.Anchor.Center));
            queue.OverrideShader(ShaderManager.Get("depth"));
            GL.Enable(EnableCap.DepthTest);
            shadowMap.Use();
            queue.Render();
            // The centre texel lies under the cube and must hold a depth below 0.5; (100, 100)
            // sees nothing and must read 1.
            float under = GLWindow.Read(PixelFormat.DepthComponent, 512, 512)[0];
            float open = GLWindow.Read(PixelFormat.DepthComponent, 100, 100)[0];
            Assert.Equal(1, open);
            Assert.True(under < 0.5f, under.ToString());

            // An override whose uniforms lie elsewhere than in the items' shader gets them too.
            queue.OverrideShader(new Shader("#version 430\nlayout(location = 0) in vec3 in_position;\nlayout(location = 5) uniform mat4 modelview_matrix;\nlayout(location = 6) uniform mat4 projection_matrix;\nvoid main() { gl_Position = projection_matrix * modelview_matrix * vec4(in_position, 1); }\n", "#version 430\nvoid main() {}\n", null));
            // Rendering again with uniforms at locations 5 and 6 must give the same centre depth,
            // so the matrices set on the items reach the override wherever it places them.
            shadowMap.Use();
            queue.Render();
            Assert.Equal(under, GLWindow.Read(PixelFormat.DepthComponent, 512, 512)[0]);
            shadowMap.UnUse();
        }

        [Fact]
        public void ShadersFailOnErrorsAndReloadWhenEdited()
        {
            string broken = Path.GetTempFileName();
            // The source follows an @VERTEX line, and its call to an undefined function makes the
            // compile fail.
            File.WriteAllText(broken, "@VERTEX\n#version 430\nvoid main() { undefined(); }\n");
            // Clearing the current program first keeps an earlier program from passing the check
            // that a failed shader leaves program 0 in use.
            GL.UseProgram(0);
            new Shader(broken).UseProgram();
            Assert.Equal(0, GL.GetInteger(GetPName.CurrentProgram));
            File.Delete(broken);

            // Both uniforms feed gl_Position, so the compiler keeps them active; u_added exists
            // only after the edit.
            File.WriteAllText("Shaders/test_reload.glsl", "@VERTEX\n#version 430\nuniform vec4 u_first;\nvoid main() { gl_Position = u_first; }\n");
            try
            {
                ShaderManager.LoadFile("test_reload");
                Shader shader = ShaderManager.Get("test_reload");
                Assert.Equal(-1, shader.Location("u_added"));
                Thread.Sleep(500);
                File.WriteAllText("Shaders/test_reload.glsl", "@VERTEX\n#version 430\nuniform vec4 u_first, u_added;\nvoid main() { gl_Position = u_first + u_added; }\n");
                // Polls for up to 50 rounds of 100 ms, about five seconds, calling Update until
                // the reloaded program has u_added.
                for (int i = 0; i < 50 && shader.Location("u_added") == -1; i++)
                {
                    Thread.Sleep(100);
                    ShaderManager.Update();
                }
                Assert.NotEqual(-1, shader.Location("u_added"));
            }
            finally
            {
                // Removed even when an assert fails, so no test shader stays in Shaders.
                File.Delete("Shaders/test_reload.glsl");
            }
        }
    }
}
