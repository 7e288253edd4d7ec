/*
 * Wraps an OpenGL framebuffer: the constructor generates its handle, AddDepth and the AttachColor
 * overloads attach a depth renderbuffer and color textures, and Bind re-applies the recorded color
 * attachments as draw buffers.
 */
using System.Collections.Generic;
using OpenTK.Graphics.OpenGL4;

namespace QualaVia.Engine {
    class FBO {
        public int handle;
        int depthHandle;
        bool multitarget = false;
        List<DrawBuffersEnum> colorBufferHandles = new List<DrawBuffersEnum>();
        public FBO() {
            GL.GenFramebuffers(1, out handle);
        }
        /// <summary>
        /// Binds the framebuffer first, so the depth renderbuffer is attached to this one; the
        /// framebuffer stays bound afterwards.
        /// </summary>
        public void AddDepth(int width, int height) {
            Bind();
            // setup depth render buffer
            depthHandle = GL.GenRenderbuffer();
            GL.BindRenderbuffer(RenderbufferTarget.Renderbuffer, depthHandle);
            GL.RenderbufferStorage(RenderbufferTarget.Renderbuffer, RenderbufferStorage.DepthComponent, width, height);
            GL.BindRenderbuffer(RenderbufferTarget.Renderbuffer, 0);

            GL.FramebufferRenderbuffer(FramebufferTarget.Framebuffer, FramebufferAttachment.DepthAttachment, RenderbufferTarget.Renderbuffer, depthHandle);
        }
        public void Bind() {
            GL.BindFramebuffer(FramebufferTarget.Framebuffer, handle);
            if (colorBufferHandles.Count > 0)
                GL.DrawBuffers(colorBufferHandles.Count, colorBufferHandles.ToArray());
        }
        public static void UnBind() {
            GL.BindFramebuffer(FramebufferTarget.Framebuffer, 0);
        }
        /// <summary>
        /// Does not bind itself, so this framebuffer must already be bound; each attachment is also
        /// recorded for the DrawBuffers call in Bind.
        /// </summary>
        public void AttachColor(FramebufferAttachment attachment, int renderTexture) {
            if (attachment > FramebufferAttachment.ColorAttachment0 && attachment < FramebufferAttachment.ColorAttachment15)
                multitarget = true;
            colorBufferHandles.Add((DrawBuffersEnum)attachment);
            GL.FramebufferTexture2D(FramebufferTarget.Framebuffer, attachment, TextureTarget.Texture2D, renderTexture, 0);
        }
        public void AttachColor(int num, int renderTexture) {
            // Maps an index onto the color attachment enum, for example 2 gives ColorAttachment2.
            FramebufferAttachment attachment = (FramebufferAttachment)((int)FramebufferAttachment.ColorAttachment0 + num);
            AttachColor(attachment, renderTexture);

        }
        /// <summary>
        /// Looks the texture handle up in TextureManager by name.
        /// </summary>
        public void AttachColor(int id, string name) {
            AttachColor(id, TextureManager.GetHandle(name));

        }
    }
}
