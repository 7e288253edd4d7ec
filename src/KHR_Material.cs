/*
 * Holds a glTF material's KHR_materials_common values, filled from JSON by Mesh.TryReadMaterial;
 * diffuse holds a texture name.
 */
using glTFLoader.Schema;

namespace QualaVia.Engine {
    public class KHR_Material {
        public string technique;
        public float[] ambient;
        public string diffuse;
        public bool doubleSided;
        public float[] emission;
        public int shininess;
        public float[] specular;
        public float transparency;
        public bool transparent;

        public KHR_Material() {
        }
    }
}
