/*
 * Collects draw items between Start and End calls, each holding a shader, a mesh or model, a
 * primitive type and named uniform values, and replays them in insertion order when Render runs.
 * Shader, Mesh, Model and Name act on the item begun by Start, so they need Start first, and End
 * queues the item. Render binds the override shader if one is set, else the item's own, uploads
 * each uniform by its runtime type and draws the model, or the mesh when no model is set.
 */
using System;
using System.Collections.Generic;
using OpenTK.Graphics.OpenGL4;

namespace QualaVia.Engine
{
    class RenderQueue
    {
        public class Item
        {
            public Shader shader;
            public Mesh mesh;
            public Model model;
            /// <summary>
            /// Values are boxed, and Render matches them by exact runtime type: only float, int,
            /// double, OpenTK vectors and Matrix4 are uploaded, and values of any other type are
            /// skipped.
            /// </summary>
            public Dictionary<string, Object> uniforms = new Dictionary<string, Object>();
            public PrimitiveType primitiveType;
            public string name;

            public Item()
            {
                // Every item draws triangles unless primitiveType is changed through the public
                // field.
                this.primitiveType = PrimitiveType.Triangles;
            }
        }

        private List<Item> items = new List<Item>();
        public Item currentItem;
        private Dictionary<string, int> itemNames = new Dictionary<string, int>();
        private Shader overrideShader;
        public RenderQueue()
        {}

        private void AddCurrentItem()
        {
            items.Add(currentItem);
            // Cleared, so the next item needs a new Start before any setter runs.
            currentItem = null;
        }

        public void Start()
        {
            currentItem = new Item();
        }

        /// <summary>
        /// A queued item gets the value only if it already holds that name, so a per-frame value
        /// such as a camera matrix reaches every item that was given it once. The current item
        /// always gets the value, and the name is added to it if new.
        /// </summary>
        public void Uniform(string name, Object value)
        {

            foreach (Item item in items)
            {
                if(item.uniforms.ContainsKey(name))
                    item.uniforms[name] = value;
            }
            if(currentItem != null)
                currentItem.uniforms[name] = value;
        }

        public void CamUniforms(Camera cam)
        {
            Uniform("modelview_matrix",cam.transformMatrix);
            Uniform("projection_matrix", cam.projectionMatrix);
        }

        public void Model(Model model)
        {
            currentItem.model = model;
        }

        public void Mesh(Mesh mesh)
        {
            currentItem.mesh = mesh;
        }

        public void Name(string name)
        {
            // The index is items.Count because the next End appends the current item at that
            // position. A later Name with the same name replaces the mapping.
            itemNames[name] = items.Count;
            currentItem.name = name;
        }

        public Item GetItem(string name)
        {
            // Throws for a name never given through Name.
            return items[itemNames[name]];
        }

        public void Shader(Shader shader)
        {
            currentItem.shader = shader;
        }

        public void OverrideShader(Shader shader)
        {
            this.overrideShader = shader;
        }

        public void End()
        {
            AddCurrentItem();
        }

        public void Render()
        {
            foreach (Item item in items)
            {
                // With an override the override program is bound, and uniform locations are looked
                // up in it.
                Shader shader = this.overrideShader ?? item.shader;
                // Binding comes before the uniform uploads because GL uniform calls act on the
                // program in use.
                shader.UseProgram();


                foreach (KeyValuePair<string, object> pair in item.uniforms)
                {
                    if (pair.Value.GetType() == typeof(System.Single))
                    {
                        GL.Uniform1(shader.Location(pair.Key), (float)pair.Value);
                    }
                    else if (pair.Value.GetType() == typeof(System.Int32))
                    {
                        GL.Uniform1(shader.Location(pair.Key), (int)pair.Value);
                    }
                    else if (pair.Value.GetType() == typeof(double))
                    {
                        GL.Uniform1(shader.Location(pair.Key), (double)pair.Value);
                    }
                    else if (pair.Value.GetType() == typeof(OpenTK.Vector2))
                    {
                        GL.Uniform2(shader.Location(pair.Key), (OpenTK.Vector2)pair.Value);
                    }
                    else if (pair.Value.GetType() == typeof(OpenTK.Vector3))
                    {
                        GL.Uniform3(shader.Location(pair.Key), (OpenTK.Vector3)pair.Value);
                    }
                    else if (pair.Value.GetType() == typeof(OpenTK.Vector4))
                    {
                        GL.Uniform4(shader.Location(pair.Key), (OpenTK.Vector4)pair.Value);
                    }
                    else if (pair.Value.GetType() == typeof(OpenTK.Matrix4))
                    {
                        OpenTK.Matrix4 mat = (OpenTK.Matrix4)pair.Value;
                        GL.UniformMatrix4(shader.Location(pair.Key),false,ref mat);
                    }
                }

                // A model takes precedence, and the mesh is drawn only when no model was set.
                if(item.model != null)
                    item.model.DrawQueue(item.primitiveType);
                else
                    item.mesh.DrawQueue(item.primitiveType);
            }
        }
    }
}
