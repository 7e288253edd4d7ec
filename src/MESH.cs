/*
 * Builds indexed meshes on the GPU and draws them with unsigned-int indices. A mesh comes from
 * GenerateFullscreenQuad, GenerateCube or LoadGLTF. Each of these fills position, normal,
 * texture-coordinate and index buffers while its VAO is bound, then calls TryToSetVertexAttributes
 * to wire the non-null buffers to named shader inputs. LoadGLTF reads buffers, bounding box,
 * material and indices from a glTF model's binary blob through ReadBuffer and TryReadMaterial.
 * Draw switches to the mesh's own shader, DrawQueue expects a program already in use, and
 * DrawFullscreenQuad draws with a fixed camera.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using OpenTK;
using OpenTK.Graphics.OpenGL4;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using glTFLoader;
using glTFLoader.Schema;

namespace QualaVia.Engine {
    class Mesh {
        public enum Anchor {
            Top, Center, Bottom
        }
        public Shader shader;
        public VAO vao;
        public VBO position;
        public VBO normal;
        public VBO color;
        public VBO texCoord0;
        public VBO indices;
        public VBO joint;
        public VBO weight;
        public int indiceCount;
        /// <summary>
        /// Raw glTF binary blob that the accessors index into; set by LoadGLTF.
        /// </summary>
        private byte[] binary;
        List<string> textures = new List<string>();
        private KHR_Material material;
        private glTFLoader.Schema.Mesh mesh;
        private glTFLoader.Schema.Gltf model;
        public BoundingBox bbox;
        public bool dynamic = false;

        public Shader Shader { get => shader; set => shader = value; }
        public VBO Position { get => position; set => position = value; }
        public VAO Vao { get => vao; set => vao = value; }
        public int IndiceCount { get => indiceCount; set => indiceCount = value; }
        internal VBO Indices { get => indices; set => indices = value; }

        /// <summary>
        /// Builds a quad aspect units wide and one unit high, centred at the origin; for aspect
        /// 16/9 its corners sit at x = ±0.889 and y = ±0.5. The shader must be set first because
        /// the VAO is created with it.
        /// </summary>
        public void GenerateFullscreenQuad(float aspect) {
            float hw = aspect / 2, hh = 0.5f;
            Vector3[] position = new Vector3[] { new Vector3(-hw, hh, 0), new Vector3(hw, hh, 0), new Vector3(hw, -hh, 0), new Vector3(-hw, -hh, 0) };
            // Texture coordinates put (0,1) at the top-left corner, so v grows upward.
            Vector2[] texture = new Vector2[] { new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0), new Vector2(0, 0) };
            Vector3[] normal = new Vector3[] { new Vector3(0, 0, -1), new Vector3(0, 0, -1), new Vector3(0, 0, -1), new Vector3(0, 0, -1) };
            // Two triangles share the 0–2 diagonal: 0,1,2 covers the top-right half and 2,3,0 the
            // bottom-left half.
            int[] indices = new int[] { 0, 1, 2, 2, 3, 0 };
            indiceCount = indices.Length;
            vao = new VAO(shader);
            vao.Bind();
            // The index buffer is created while the VAO is bound, so the VAO records it as its
            // element buffer.
            this.indices = new VBO(BufferTarget.ElementArrayBuffer, indices);
            this.position = new VBO(BufferTarget.ArrayBuffer, position);
            this.texCoord0 = new VBO(BufferTarget.ArrayBuffer, texture);
            this.normal = new VBO(BufferTarget.ArrayBuffer, normal);
            TryToSetVertexAttributes();
        }
        /// <summary>
        /// Builds a box with the given extent, placed on each axis by its anchor: Center keeps the
        /// box centred on the origin, Bottom puts its minimum at 0 and Top puts its maximum at 0.
        /// </summary>
        public void GenerateCube(Vector3 dimensions, Anchor anchorX, Anchor anchorY, Anchor anchorZ) {
            float offsetX = 0, offsetY = 0, offsetZ = 0;
            // After halving, dimensions holds half-extents; for dimensions (2,4,2) with anchorY
            // Bottom the Y half-extent is 2, offsetY becomes 2 and the box spans y from 0 to 4.
            dimensions /= 2;
            if (anchorX == Anchor.Bottom)
                offsetX += dimensions.X;
            if (anchorX == Anchor.Top)
                offsetX -= dimensions.X;
            if (anchorY == Anchor.Bottom)
                offsetY += dimensions.Y;
            if (anchorY == Anchor.Top)
                offsetY -= dimensions.Y;
            if (anchorZ == Anchor.Bottom)
                offsetZ += dimensions.Z;
            if (anchorZ == Anchor.Top)
                offsetZ -= dimensions.Z;
            Vector3[] points = new Vector3[]
            {
                // behind
                new Vector3(-dimensions.X + offsetX,-dimensions.Y + offsetY, -dimensions.Z + offsetZ),
                new Vector3(-dimensions.X + offsetX, dimensions.Y + offsetY, -dimensions.Z + offsetZ),
                new Vector3(dimensions.X + offsetX, dimensions.Y + offsetY, -dimensions.Z + offsetZ),
                new Vector3(dimensions.X + offsetX, -dimensions.Y + offsetY, -dimensions.Z + offsetZ),
                // front
                new Vector3(-dimensions.X + offsetX,-dimensions.Y + offsetY, dimensions.Z + offsetZ),
                new Vector3(-dimensions.X + offsetX, dimensions.Y + offsetY, dimensions.Z + offsetZ),
                new Vector3(dimensions.X + offsetX, dimensions.Y + offsetY, dimensions.Z + offsetZ),
                new Vector3(dimensions.X + offsetX, -dimensions.Y + offsetY, dimensions.Z + offsetZ),
                new Vector3(0,0,0),
            };
            // Six faces of two triangles each give 36 indices, all drawn from the first eight
            // corners.
            int[] indices = new int[]
            {
                0,1,2, 2,3,0,   //behind
                0,4,5, 5,1,0,   //left
                2,1,5, 5,6,2,   //top
                3,0,4, 4,7,3,   //bottom
                3,7,6, 6,2,3,   //right
                4,5,6, 6,7,4    //front

            };
            indiceCount = indices.Length;
            vao = new VAO(shader);
            vao.Bind();
            this.indices = new VBO(BufferTarget.ElementArrayBuffer, indices);
            position = new VBO(BufferTarget.ArrayBuffer, points);
            // The corners less the anchor's offset serve as normals, so each normal points outward
            // from the cube centre.
            normal = new VBO(BufferTarget.ArrayBuffer, points.Select(p => p - new Vector3(offsetX, offsetY, offsetZ)).ToArray());
            TryToSetVertexAttributes();
        }

        /// <summary>
        /// Walks the accessor's POSITION elements by their stride and widens bbox with each vertex.
        /// </summary>
        private void CalculateBoundingBox(glTFLoader.Schema.Primitive primitive) {
            // Expects the primitive to carry a POSITION attribute; its data begins at the buffer
            // view's byte offset plus the accessor's own.
            var accessor = model.Accessors[primitive.Attributes["POSITION"]];
            bbox = new BoundingBox();
            int offset = model.BufferViews[accessor.BufferView].ByteOffset + accessor.ByteOffset;
            int i = 0;
            // A stride of 0 means the three floats of each vertex are tightly packed.
            int stride = accessor.ByteStride != 0 ? accessor.ByteStride : Vector3.SizeInBytes;
            // i advances by whole strides, so with Count 3 and a 12-byte stride the reads start 0,
            // 12 and 24 bytes past offset.
            while (i < accessor.Count * stride) {
                float x = BitConverter.ToSingle(binary, offset + i + 0);
                float y = BitConverter.ToSingle(binary, offset + i + 4);
                float z = BitConverter.ToSingle(binary, offset + i + 8);
                bbox.max.X = Math.Max(x, bbox.max.X);
                bbox.min.X = Math.Min(x, bbox.min.X);
                bbox.max.Y = Math.Max(y, bbox.max.Y);
                bbox.min.Y = Math.Min(y, bbox.min.Y);
                bbox.max.Z = Math.Max(z, bbox.max.Z);
                bbox.min.Z = Math.Min(z, bbox.min.Z);
                i += stride;
            }

        }
        /// <summary>
        /// Copies accessor.Count elements out of the binary blob into a new VBO, choosing the
        /// element type from the accessor type; VEC2 to VEC4 data is always read as floats.
        /// </summary>
        private void ReadBuffer(glTFLoader.Schema.Accessor accessor, out VBO targetVBO, BufferTarget bufferTarget, BufferUsageHint bufferUsageHint = BufferUsageHint.StaticDraw) {
            var type = accessor.Type;
            int offset = model.BufferViews[accessor.BufferView].ByteOffset + accessor.ByteOffset;
            int i = 0;
            // A stride of 0 means tightly packed elements: SCALAR to VEC4 hold one to four
            // components, of 2 bytes for unsigned shorts and 4 for floats.
            int stride = accessor.ByteStride != 0 ? accessor.ByteStride : ((int)type + 1) * (accessor.ComponentType == (int)DrawElementsType.UnsignedShort ? sizeof(ushort) : sizeof(float));
            // With no stride, a SCALAR unsigned-short accessor gets a stride of 1·2 = 2, which
            // selects the 16-bit branch in the SCALAR case.
            switch (type) {
                case glTFLoader.Schema.Accessor.TypeEnum.VEC4:
                    Vector4[] temp4Array = new Vector4[accessor.Count];
                    int fromOffset = 0;
                    // Reads accessor.Count elements, one per stride, as a view may hold other data.
                    while (i < accessor.Count) {
                        temp4Array[i].X = BitConverter.ToSingle(binary, offset + fromOffset + 0);
                        temp4Array[i].Y = BitConverter.ToSingle(binary, offset + fromOffset + 4);
                        temp4Array[i].Z = BitConverter.ToSingle(binary, offset + fromOffset + 8);
                        temp4Array[i].W = BitConverter.ToSingle(binary, offset + fromOffset + 12);
                        i++;
                        fromOffset += stride;
                    }
                    targetVBO = new VBO(bufferTarget, temp4Array, bufferUsageHint);
                    break;
                case glTFLoader.Schema.Accessor.TypeEnum.VEC3: {
                        Vector3[] temp3Array = new Vector3[accessor.Count];
                        int j = 0;
                        while (i < accessor.Count) {
                            temp3Array[i].X = BitConverter.ToSingle(binary, offset + j + 0);
                            temp3Array[i].Y = BitConverter.ToSingle(binary, offset + j + 4);
                            temp3Array[i].Z = BitConverter.ToSingle(binary, offset + j + 8);
                            i++;
                            j += stride;
                        }
                        targetVBO = new VBO(bufferTarget, temp3Array, bufferUsageHint);
                        break;
                    }
                case glTFLoader.Schema.Accessor.TypeEnum.VEC2:
                    Vector2[] temp2Array = new Vector2[accessor.Count];
                    int k = 0;
                    while (i < accessor.Count) {
                        temp2Array[i].X = BitConverter.ToSingle(binary, offset + k + 0);
                        temp2Array[i].Y = BitConverter.ToSingle(binary, offset + k + 4);
                        i++;
                        k += stride;
                    }
                    targetVBO = new VBO(bufferTarget, temp2Array, bufferUsageHint);
                    break;
                case glTFLoader.Schema.Accessor.TypeEnum.SCALAR:
                    // A stride of 2 is read as 16-bit unsigned ints and widened to int, because the
                    // draw calls use UnsignedInt indices.
                    if (stride == 2) {
                        int[] ints = new int[accessor.Count];
                        for (int j = 0; i < accessor.Count; j += stride) {
                            ints[i] = BitConverter.ToUInt16(binary, offset + j);
                            i++;
                        }
                        targetVBO = new VBO(bufferTarget, ints, bufferUsageHint);
                    } else {
                        // Any other stride is read as 4-byte floats, one per stride.
                        float[] floats = new float[accessor.Count];
                        for (int j = 0; i < accessor.Count; j += stride) {
                            floats[i] = BitConverter.ToSingle(binary, offset + j);
                            i++;
                        }
                        targetVBO = new VBO(bufferTarget, floats, bufferUsageHint);
                    }
                    break;
                // Other accessor types yield an empty Vector3 buffer, so targetVBO is always
                // assigned.
                default:
                    targetVBO = new VBO(bufferTarget, new Vector3[0], bufferUsageHint);
                    break;
            }
        }
        /// <summary>
        /// Leaves targetVBO null when the primitive lacks the attribute, and
        /// TryToSetVertexAttributes then skips it.
        /// </summary>
        private void TryReadBuffer(glTFLoader.Schema.Primitive primitive, string name, out VBO targetVBO, BufferTarget bufferTarget, BufferUsageHint bufferUsageHint = BufferUsageHint.StaticDraw) {
            targetVBO = null;
            if (primitive.Attributes.ContainsKey(name)) {
                var accessor = model.Accessors[primitive.Attributes[name]];
                ReadBuffer(accessor, out targetVBO, bufferTarget, bufferUsageHint);
            }

        }

        /// <summary>
        /// Binds each present buffer to its shader input with its component count: three for
        /// position, normal and color, two for texture coordinates and four for weights and joints.
        /// Unbinds the VAO at the end so later element-buffer binds do not alter it.
        /// </summary>
        public void TryToSetVertexAttributes() {
            vao.Bind();
            if (position != null)
                vao.AddVertexAttrib("in_position", position, 3, VertexAttribPointerType.Float, true);
            if (normal != null)
                vao.AddVertexAttrib("in_normal", normal, 3, VertexAttribPointerType.Float, true);
            if (texCoord0 != null)
                vao.AddVertexAttrib("in_texCoord0", texCoord0, 2, VertexAttribPointerType.Float, true);
            if (color != null)
                vao.AddVertexAttrib("in_color", color, 3, VertexAttribPointerType.Float, true);
            if (weight != null)
                vao.AddVertexAttrib("in_weight", weight, 4, VertexAttribPointerType.Float, true);
            if (joint != null)
                vao.AddVertexAttrib("in_joint", joint, 4, VertexAttribPointerType.Float, true);
            GL.BindVertexArray(0);
        }
        /// <summary>
        /// Reads the KHR_materials_common extension; a diffuse texture is loaded from Images/ and
        /// kept under TextureManager's name for it, a diffuse colour is not kept.
        /// </summary>
        private void TryReadMaterial(glTFLoader.Schema.Primitive primitive, glTFLoader.Schema.Gltf model) {
            if (primitive.Material == null)
                return;
            // Expects the material to carry the KHR_materials_common extension with a values
            // object.
            JObject common = model.Materials[primitive.Material].Extensions["KHR_materials_common"];
            JObject values = (JObject)common["values"];
            // Top-level fields such as technique and doubleSided come from the extension object,
            // then values fills the rest. diffuse is kept out of the populate step because it may
            // be a texture reference string rather than a colour array.
            material = common.ToObject<KHR_Material>();
            new JsonSerializer().Populate(new JObject(values.Properties().Where(p => p.Name != "diffuse")).CreateReader(), material);
            if (values["diffuse"] != null && values["diffuse"].Type == JTokenType.String) {
                string uri = model.Images[model.Textures[(string)values["diffuse"]].Source].Uri;
                TextureManager.Load(uri);
                // Keeps the image URI without its extension as the texture name, so wall.png
                // becomes wall, and Draw binds by this name. A URI with no dot makes Substring
                // throw.
                material.diffuse = uri.Substring(0, uri.LastIndexOf("."));
            }
        }
        /// <summary>
        /// Stores the blob, model and shader, then creates and fills a VAO for each primitive;
        /// every primitive overwrites vao, the buffers and indiceCount, so afterwards they describe
        /// the last primitive.
        /// </summary>
        public void LoadGLTF(glTFLoader.Schema.Mesh mesh, glTFLoader.Schema.Gltf model, byte[] binary, Shader shader) {
            this.binary = binary;
            this.mesh = mesh;
            this.model = model;
            this.shader = shader;
            foreach (var primitive in mesh.Primitives) {
                // setup
                vao = new VAO(shader);
                vao.Bind();
                TryReadBuffer(primitive, "POSITION", out position, BufferTarget.ArrayBuffer);
                TryReadBuffer(primitive, "NORMAL", out normal, BufferTarget.ArrayBuffer);
                TryReadBuffer(primitive, "COLOR_0", out color, BufferTarget.ArrayBuffer);
                TryReadBuffer(primitive, "TEXCOORD_0", out texCoord0, BufferTarget.ArrayBuffer);
                TryReadBuffer(primitive, "JOINT", out joint, BufferTarget.ArrayBuffer);
                TryReadBuffer(primitive, "WEIGHT", out weight, BufferTarget.ArrayBuffer);
                CalculateBoundingBox(primitive);
                TryReadMaterial(primitive, model);
                // The index count comes from the accessor's Count, which matches the number of
                // elements ReadBuffer reads.
                var accessor = model.Accessors[primitive.Indices];
                ReadBuffer(accessor, out indices, BufferTarget.ElementArrayBuffer);
                indiceCount = accessor.Count;
                TryToSetVertexAttributes();
                GL.BindVertexArray(0);
            }
        }
        public void DrawFullscreenQuad(string textureName, float aspectRatio) {
            DrawFullscreenQuad(TextureManager.GetHandle(textureName), aspectRatio);
        }
        /// <summary>
        /// Draws the quad through the mesh's shader with the given texture bound to the active
        /// unit. The camera sits at z = 1.3 with a one-radian field of view, so the visible
        /// half-height is 1.3·tan(0.5) ≈ 0.71, and a quad of half-height 0.5 fills about 70% of the
        /// view height.
        /// </summary>
        public void DrawFullscreenQuad(int handle, float aspectRatio) {
            var eye = new Vector3(0f, 0f, 1.3f);
            var target = new Vector3(0f, 0f, 0f);
            var up = new Vector3(0f, 1f, 0f);
            Matrix4 modelview_matrix = Matrix4.LookAt(eye, target, up);

            Matrix4 projection_matrix;
            Matrix4.CreatePerspectiveFieldOfView(1f, aspectRatio, 0.1f, 6f, out projection_matrix);
            if (shader != null)
                shader.UseProgram();
            shader.SetMatrix(modelview_matrix, "modelview_matrix");
            shader.SetMatrix(projection_matrix, "projection_matrix");
            GL.BindTexture(TextureTarget.Texture2D, handle);
            vao.Bind();
            GL.DrawElements(PrimitiveType.Triangles, indiceCount, DrawElementsType.UnsignedInt, IntPtr.Zero);
            GL.BindVertexArray(0);

        }
        /// <summary>
        /// Uses the mesh's shader when present and binds the material's diffuse texture by name
        /// through TextureManager before drawing.
        /// </summary>
        public void Draw(PrimitiveType type = PrimitiveType.Triangles) {
            if (shader != null)
                shader.UseProgram();
            if (material != null && material.diffuse != null) {
                TextureManager.Bind(material.diffuse);
            }
            vao.Bind();
            GL.DrawElements(type, indiceCount, DrawElementsType.UnsignedInt, IntPtr.Zero);
            GL.BindVertexArray(0);
        }
        /// <summary>
        /// Same draw as Draw but without switching programs, so the caller must already have a
        /// program in use, as StartPrePass does for the deferred pass.
        /// </summary>
        public void DrawQueue(PrimitiveType type = PrimitiveType.Triangles) {
            if (material != null && material.diffuse != null) {
                TextureManager.Bind(material.diffuse);
            }
            vao.Bind();
            GL.DrawElements(type, indiceCount, DrawElementsType.UnsignedInt, IntPtr.Zero);
            GL.BindVertexArray(0);
        }
    }

}
