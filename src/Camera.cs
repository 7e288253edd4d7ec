/*
 * Holds a camera's projection and view matrices: CreatePerspectiveFieldOfView stores the field of
 * view and clip planes and builds projectionMatrix, LookAt builds transformMatrix, and callers
 * read both public matrices afterwards.
 */
using OpenTK;
using OpenTK.Graphics.OpenGL4;
using QualaVia.Demo;

namespace QualaVia.Engine {
    class Camera {
        public enum ProjectionMode {
            Perspective,
            Orthographic
        }
        public ProjectionMode projectionMode = ProjectionMode.Perspective;
        public float fov; // In degrees
        public float zNear;
        public float zFar;

        public Matrix4 projectionMatrix;
        public Matrix4 transformMatrix;

        Vector3 eye;
        Vector3 target;
        Vector3 up;

        public Matrix4 CreatePerspectiveFieldOfView(float fov, float zNear, float zFar) {
            this.fov = fov;
            this.zNear = zNear;
            this.zFar = zFar;
            // Aspect is taken from the global Qualavia window size, so a zero height gives an
            // infinite or NaN aspect.
            float aspect = (float)Qualavia.width / Qualavia.height;
            Matrix4.CreatePerspectiveFieldOfView(GetFovRadians(), aspect, zNear, zFar, out projectionMatrix);
            projectionMode = ProjectionMode.Perspective;
            return projectionMatrix;
        }
        public Matrix4 LookAt(Vector3 eye, Vector3 target, Vector3 up) {
            transformMatrix = Matrix4.LookAt(eye, target, up);
            return transformMatrix;
        }
        /// <summary>
        /// Converts the stored degree value to radians, so a fov of 90 gives 90/180·π = π/2;
        /// CreatePerspectiveFieldOfView relies on this after it has stored fov.
        /// </summary>
        public float GetFovRadians() {
            return (fov / 180) * MathHelper.Pi;
        }
    }
}
