using OpenTK.Graphics.OpenGL4;

namespace QualaVia.Engine {
    partial class DeferredRender {
        /// <summary>
        /// The G-buffer that pass 1 writes and Draw reads: colour, view-space normal and position
        /// (float formats, as they hold signed values) and linear depth, attached in the order of
        /// pass 1's outputs.
        /// </summary>
        private void InitFBO() {
            tex.color = new Texture();
            tex.color.CreateRenderTarget(width, height);
            tex.normal = new Texture();
            tex.normal.CreateRenderTarget(width, height, PixelInternalFormat.Rgba16f, PixelType.Float, PixelFormat.Rgba);
            tex.position = new Texture();
            tex.position.CreateRenderTarget(width, height, PixelInternalFormat.Rgba32f, PixelType.Float, PixelFormat.Rgba);
            tex.depth = new Texture();
            tex.depth.CreateRenderTarget(width, height, PixelInternalFormat.R32f, PixelType.Float, PixelFormat.Red);

            fbo.pre = new FBO();
            fbo.pre.Bind();
            fbo.pre.AttachColor(0, tex.color.handle);
            fbo.pre.AttachColor(1, tex.normal.handle);
            fbo.pre.AttachColor(2, tex.position.handle);
            fbo.pre.AttachColor(3, tex.depth.handle);
            fbo.pre.AddDepth(width, height);
            FBO.UnBind();
        }
    }
}
