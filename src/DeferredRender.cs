/*
 * Runs the lighting pass of a deferred renderer. The constructor sets up framebuffers, loads the
 * two pass shaders and builds a fullscreen quad. StartPrePass binds the pre framebuffer and the
 * pass-1 program for geometry drawing. Draw then feeds the G-buffer textures, SSAO kernel and
 * noise to pass 2 and draws the quad, handing out texture units in sequence from unit 0.
 */
using System;
using System.Runtime.InteropServices;
using OpenTK;
using OpenTK.Graphics.OpenGL4;

namespace QualaVia.Engine {
    partial class DeferredRender {
        /// <summary>
        /// Texture handles of the G-buffer and post targets; Draw samples color, normal, position
        /// and depth from it.
        /// </summary>
        private class Textures {
            public Texture noise;
            public Texture noiseNormal;
            public Texture depth;
            public Texture color;
            public Texture position;
            public Texture normal;
            public Texture glow;
            public Texture post;
        }

        private int width, height;
        Textures tex = new Textures();
        public Fbos fbo = new Fbos();

        public Mesh quad = new Mesh();

        SSAO ssao = new SSAO();

        public class Fbos {
            public FBO pre;
            public FBO post;
        }
        /// <summary>
        /// Builds a hemisphere sample kernel and a 4×4 rotation-noise texture once, then hands both
        /// to a shader on each SetupShader call.
        /// </summary>
        public class SSAO {
            Vector3[] ssaoKernel = new Vector3[64];

            public SSAO() {
                System.Random rand = new System.Random();
                for (int i = 0; i < ssaoKernel.Length; i++) {
                    // x and y lie in [-1, 1) but z lies in [0, 1), so after normalising every
                    // sample points into the +Z hemisphere.
                    Vector3 sample = new Vector3((float)rand.NextDouble() * 2.0f - 1.0f, (float)rand.NextDouble() * 2.0f - 1.0f, (float)rand.NextDouble());
                    sample.Normalize();
                    sample *= (float)rand.NextDouble();
                    // Later samples get a larger fraction: for i = 32 it is 0.5, squared to 0.25
                    // before it goes to Misc.Lerp with 0.1 and 1.0.
                    float scale = (float)i / ssaoKernel.Length;
                    scale = Misc.Lerp(0.1f, 1.0f, scale * scale);
                    sample *= scale;
                    ssaoKernel[i] = sample;
                }
                // Generate kernel rotations
                float[] ssaoNoise = new float[4 * 4 * 3];
                for (int i = 0; i < ssaoNoise.Length; i += 3) {
                    ssaoNoise[i] = (float)rand.NextDouble() * 2.0f - 1.0f;
                    ssaoNoise[i + 1] = (float)rand.NextDouble() * 2.0f - 1.0f;
                    ssaoNoise[i + 2] = (float)rand.NextDouble() * 2.0f - 1.0f;
                }
                // BitConverter yields each float's four bytes in machine order, so the byte array
                // mirrors the float array for the upload below.
                byte[] byteNoise = new byte[ssaoNoise.Length * 4];
                for (int i = 0; i < ssaoNoise.Length; i++) {
                    byte[] bytes = BitConverter.GetBytes(ssaoNoise[i]);
                    for (int j = 0; j < bytes.Length; j++) {
                        byteNoise[i * 4 + j] = bytes[j];
                    }
                }
                IntPtr ptr = Marshal.AllocHGlobal(byteNoise.Length);
                Marshal.Copy(byteNoise, 0, ptr, byteNoise.Length);
                Texture noise = TextureManager.CreateNewTexture("ssaoNoise");
                noise.Bind();
                GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.Rgb32f, 4, 4, 0, PixelFormat.Rgb, PixelType.Float, ptr);
                // TexImage2D copies the pixels into the texture, so the unmanaged block can be
                // freed right after the call.
                Marshal.FreeHGlobal(ptr);
                // Nearest filtering with Repeat wrapping lets the 4×4 noise tile across the screen
                // without blending.
                noise.SetTexParams(TextureMinFilter.Nearest, TextureWrapMode.Repeat);
            }

            /// <summary>
            /// textureUnit is taken by ref and post-incremented, so the caller's next free unit
            /// moves past the noise sampler; all 64 kernel samples are re-sent as separate uniforms
            /// on each call.
            /// </summary>
            public void SetupShader(Shader shader, ref int textureUnit, Matrix4 projection) {
                shader.SetSampler("texSsaoNoise", TextureManager.Get("ssaoNoise"), (TextureUnit)(textureUnit++));
                shader.SetMatrix(projection, "ssaoProjection");
                for (int i = 0; i < ssaoKernel.Length; i++) {
                    GL.Uniform3(shader.Location("ssaoSamples[" + i + "]"), ssaoKernel[i]);
                }
            }
        }
        public DeferredRender(int width, int height) {
            this.width = width;
            this.height = height;
            Console.WriteLine(GL.GetError());
            InitFBO();
            ShaderManager.LoadFile("deferred_pass1");
            ShaderManager.LoadFile("deferred_pass2");
            // The shader is assigned before GenerateFullscreenQuad because the quad's VAO is
            // created with it.
            quad.Shader = ShaderManager.Get("deferred_pass2");
            quad.GenerateFullscreenQuad(width / (float)height);
        }
        public void StartPrePass() {
            fbo.pre.Bind();
            // Draw leaves a G-buffer sampler's unit active; pass 1 reads the diffuse texture from
            // unit 0.
            GL.ActiveTexture(TextureUnit.Texture0);
            ShaderManager.Use("deferred_pass1");
        }
        public void Draw(Camera cam) {
            Shader shader = ShaderManager.Get("deferred_pass2");
            shader.UseProgram();

            // A 90° view from z = 0.5 sees a half-height of 0.5·tan(45°) = 0.5, which matches the
            // quad's half-height, so the quad fills the viewport.
            var eye = new Vector3(0f, 0f, 0.5f);
            var target = new Vector3(0f, 0f, 0f);
            var up = new Vector3(0f, 1f, 0f);

            Matrix4 modelview_matrix = Matrix4.LookAt(eye, target, up);
            Matrix4 projection_matrix;
            Matrix4.CreatePerspectiveFieldOfView(MathHelper.PiOver2, width / (float)height, 0.1f, 6f, out projection_matrix);

            shader.SetMatrix(modelview_matrix, "modelview_matrix");
            shader.SetMatrix(projection_matrix, "projection_matrix");
            // The four G-buffer samplers take units 0 to 3 and the SSAO noise takes unit 4;
            // cam.projectionMatrix must already have been built for the SSAO uniform.
            int textureUnit = (int)TextureUnit.Texture0;
            shader.SetSampler("texColor", tex.color, (TextureUnit)textureUnit++);
            shader.SetSampler("texNormal", tex.normal, (TextureUnit)textureUnit++);
            shader.SetSampler("texPosition", tex.position, (TextureUnit)textureUnit++);
            shader.SetSampler("texDepth", tex.depth, (TextureUnit)textureUnit++);
            ssao.SetupShader(shader, ref textureUnit, cam.projectionMatrix);
            quad.Vao.Bind();
            GL.DrawElements(PrimitiveType.Triangles, quad.indiceCount, DrawElementsType.UnsignedInt, IntPtr.Zero);
            GL.BindVertexArray(0);
        }
    }
}
