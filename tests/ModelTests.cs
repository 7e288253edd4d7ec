using System;
using System.Collections;
using System.IO;
using System.Reflection;
using OpenTK;
using OpenTK.Graphics.OpenGL4;
using Newtonsoft.Json.Linq;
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

        [Fact]
        public void LoadsPackedDataSharedViewsAndAttachedNodes()
        {
            // The sample as another exporter may write it: no strides for tightly packed data,
            // normals in the positions' view, a node attached to the tip and a last index past
            // 32767 (read, not drawn).
            var gltf = JObject.Parse(File.ReadAllText("Models/Arm/Arm.gltf"));
            foreach (JProperty accessor in gltf["accessors"])
                ((JObject)accessor.Value).Remove("byteStride");
            gltf["accessors"]["acc_normal"]["bufferView"] = "bv_position";
            gltf["accessors"]["acc_normal"]["byteOffset"] = 384;
            gltf["bufferViews"]["bv_position"]["byteLength"] = 768;
            gltf["nodes"]["attached"] = new JObject();
            ((JArray)gltf["nodes"]["tip"]["children"]).Add("attached");
            byte[] binary = File.ReadAllBytes("Models/Arm/buffer_combined.bin");
            BitConverter.GetBytes((ushort)40000).CopyTo(binary, 2048 + 118);
            string dir = Path.Combine(Path.GetTempPath(), "packed") + "/";
            Directory.CreateDirectory(dir);
            File.WriteAllText(dir + "Arm.gltf", gltf.ToString());
            File.WriteAllBytes(dir + "buffer_combined.bin", binary);

            var packed = new Model();
            packed.LoadGLTF(dir + "Arm.gltf", ShaderManager.Get("deferred_pass1"));
            var sample = LoadSample();
            Assert.Equal(sample.bbox.min, packed.bbox.min);
            Assert.Equal(sample.bbox.max, packed.bbox.max);
            var last = new int[1];
            GL.BindBuffer(BufferTarget.CopyReadBuffer, ((Mesh)((IDictionary)Field(packed, "meshes"))["mesh"]).indices.handle);
            GL.GetBufferSubData(BufferTarget.CopyReadBuffer, (IntPtr)(59 * 4), (IntPtr)4, last);
            Assert.Equal(40000, last[0]);

            // Inverse bind matrices and keys read alike: the same pose with the tip turned.
            Music.Load("Music/soundtrack.wav");
            Music.Play();
            Music.Pause();
            Music.SetPosition(4);
            var compute = typeof(Model).GetMethod("ComputeJointMatrices", BindingFlags.NonPublic | BindingFlags.Instance);
            Assert.Equal((Matrix4[])compute.Invoke(sample, null), (Matrix4[])compute.Invoke(packed, null));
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
