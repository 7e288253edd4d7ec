using System.Collections;
using System.Reflection;
using OpenTK;
using OpenTK.Graphics.OpenGL4;
using Xunit;

namespace QualaVia.Engine.Tests
{
    [Collection("GL")]
    public class ModelTests
    {
        GLWindow gl;
        public ModelTests(GLWindow gl) { this.gl = gl; gl.Use(); }

        static Model LoadSample()
        {
            var model = new Model();
            model.LoadGLTF("Models/Arm/Arm.gltf", ShaderManager.Get("deferred_pass1"));
            return model;
        }

        static object Field(object o, string name)
        {
            return o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        [Fact]
        public void LoadsMeshesBoundsAndBones()
        {
            var model = LoadSample();
            var meshes = (IDictionary)Field(model, "meshes");
            Assert.Single(meshes);
            // Four sides of two quads and two caps.
            Assert.Equal(60, ((Mesh)meshes["mesh"]).indiceCount);
            Assert.Equal(new Vector3(-0.25f, 0, -0.25f), model.bbox.min);
            Assert.Equal(new Vector3(0.25f, 2, 0.25f), model.bbox.max);
            Assert.Equal(2, ((IDictionary)Field(model, "bones")).Count);
        }

        static Matrix4 Joint(Model model, int i)
        {
            model.Draw();
            float[] m = new float[16];
            GL.GetUniform(model.shader.Handle(), model.shader.Location("u_joint_matrix[" + i + "]"), m);
            return new Matrix4(m[0], m[1], m[2], m[3], m[4], m[5], m[6], m[7], m[8], m[9], m[10], m[11], m[12], m[13], m[14], m[15]);
        }

        [Fact]
        public void PosesSkeletonAtSoundtrackTime()
        {
            var model = LoadSample();
            Music.Load("Music/soundtrack.wav");
            Music.Play();
            Music.Pause();
            Vector4 top = new Vector4(0, 2, 0, 1);
            // Draw uses the model's own program, whichever was in use before.
            GL.UseProgram(0);

            // At rest every joint matrix is the identity; the tip's inverse bind matrix holds the
            // root's offset too, so this needs the tip to follow its parent.
            Music.SetPosition(0);
            Assert.Equal(top, top * Joint(model, 0));
            Assert.Equal(top, top * Joint(model, 1));

            // Animation time is a quarter of the music's: key 1 turns the tip 45 degrees about its
            // joint at y = 1, halfway to it 22.5 degrees; the root stays.
            Music.SetPosition(4);
            AssertNear(new Vector4(-0.7071f, 1.7071f, 0, 1), top * Joint(model, 1));
            Music.SetPosition(2);
            AssertNear(new Vector4(-0.3827f, 1.9239f, 0, 1), top * Joint(model, 1));
            Assert.Equal(top, top * Joint(model, 0));
        }

        static void AssertNear(Vector4 expected, Vector4 actual)
        {
            Assert.True((expected - actual).Length < 1e-3, expected + " != " + actual);
        }

        [Fact]
        public void DrawsPlacedWithItsTexture()
        {
            var model = LoadSample();
            Texture texture = TextureManager.Get("arm");
            // Loading the image again keeps the texture already held under its name.
            TextureManager.Load("arm.png");
            Assert.Same(texture, TextureManager.Get("arm"));

            var render = new DeferredRender(160, 90);
            render.StartPrePass();
            GL.Enable(EnableCap.DepthTest);
            GL.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit);
            model.transform = Matrix4.LookAt(new Vector3(0, 1, 5), new Vector3(0, 1, 0), Vector3.UnitY);
            model.projectionMatrix = Matrix4.CreateOrthographic(4, 2.25f, 0.1f, 20);
            model.Transform(1, 0, 0);
            model.Draw();
            Assert.Equal(texture.handle, GL.GetInteger(GetPName.TextureBinding2D));

            // 40 pixels a unit: the column stands at x = 1, right of the centre, and nowhere left.
            Assert.True(GLWindow.Read(PixelFormat.DepthComponent, 120, 45)[0] < 1);
            Assert.Equal(1, GLWindow.Read(PixelFormat.DepthComponent, 40, 45)[0]);
            Assert.Equal(1, GLWindow.Read(PixelFormat.DepthComponent, 80, 45)[0]);
            // Textured: the checker's cream or orange, not the black of no texture.
            GL.ReadBuffer(ReadBufferMode.ColorAttachment0);
            float[] color = GLWindow.Read(PixelFormat.Rgb, 120, 45);
            Assert.True(color[0] > 0.8f, string.Join(",", color));
            FBO.UnBind();
        }
    }
}
