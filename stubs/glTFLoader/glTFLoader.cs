// Stand-in for the glTFLoader library, which no registry here serves: reads a glTF 1.0 file with
// Newtonsoft.Json into the schema classes below, holding only the members that the engine reads.
// glTF 1.0 keeps its top-level objects as dictionaries keyed by id.
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace glTFLoader
{
    public static class Interface
    {
        public static Schema.Gltf LoadModel(string path)
        {
            return JsonConvert.DeserializeObject<Schema.Gltf>(File.ReadAllText(path));
        }
    }
}

namespace glTFLoader.Schema
{
    public class Gltf
    {
        public Dictionary<string, Accessor> Accessors { get; set; }
        public Dictionary<string, Animation> Animations { get; set; }
        public Dictionary<string, BufferView> BufferViews { get; set; }
        public Dictionary<string, Image> Images { get; set; }
        public Dictionary<string, Material> Materials { get; set; }
        public Dictionary<string, Mesh> Meshes { get; set; }
        public Dictionary<string, Node> Nodes { get; set; }
        public Dictionary<string, Skin> Skins { get; set; }
        public Dictionary<string, Texture> Textures { get; set; }
    }

    public class Accessor
    {
        public enum TypeEnum { SCALAR, VEC2, VEC3, VEC4, MAT2, MAT3, MAT4 }

        public string BufferView { get; set; }
        public int ByteOffset { get; set; }
        public int ByteStride { get; set; }
        public int ComponentType { get; set; }
        public int Count { get; set; }
        public TypeEnum Type { get; set; }
    }

    public class Animation
    {
        public List<AnimationChannel> Channels { get; set; }
        // Parameter name (TIME, rotation, ...) to accessor id.
        public Dictionary<string, string> Parameters { get; set; }
        public Dictionary<string, AnimationSampler> Samplers { get; set; }
    }

    public class AnimationChannel
    {
        public string Sampler { get; set; }
        public AnimationChannelTarget Target { get; set; }
    }

    public class AnimationChannelTarget
    {
        public string Id { get; set; }
        public string Path { get; set; }
    }

    public class AnimationSampler
    {
        // Both name a parameter of the animation, not an accessor.
        public string Input { get; set; }
        public string Output { get; set; }
    }

    public class BufferView
    {
        public int ByteLength { get; set; }
        public int ByteOffset { get; set; }
    }

    public class Image
    {
        public string Uri { get; set; }
    }

    public class Material
    {
        public Dictionary<string, JObject> Extensions { get; set; }
    }

    public class Mesh
    {
        public List<Primitive> Primitives { get; set; }
    }

    public class Primitive
    {
        public Dictionary<string, string> Attributes { get; set; }
        public string Indices { get; set; }
        public string Material { get; set; }
    }

    public class Node
    {
        // glTF 1.0's default: a node without children.
        public string[] Children { get; set; } = new string[0];
        public float[] Matrix { get; set; }
        public string[] Meshes { get; set; }
        public float[] Rotation { get; set; }
        public float[] Scale { get; set; }
        public string[] Skeletons { get; set; }
        public string Skin { get; set; }
        public float[] Translation { get; set; }
    }

    public class Skin
    {
        public float[] BindShapeMatrix { get; set; }
        public string InverseBindMatrices { get; set; }
        public string[] JointNames { get; set; }
    }

    public class Texture
    {
        public string Source { get; set; }
    }
}
