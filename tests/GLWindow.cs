/*
 * Gives the tests one hidden 160 by 90 window with an OpenGL 3.3 context, which xUnit creates once
 * for the "GL" collection, hands to its test classes' constructors and disposes after them. The
 * constructor first moves the working directory up to the folder holding Shaders, so relative
 * Shaders, Models and Music paths resolve from there.
 */
using System;
using System.IO;
using OpenTK;
using OpenTK.Graphics;
using OpenTK.Graphics.OpenGL4;
using Xunit;

namespace QualaVia.Engine.Tests
{
    /// <summary>
    /// One hidden window whose GL context the tests draw with; the engine's data folders are read
    /// from the repository's root.
    /// </summary>
    public class GLWindow : IDisposable
    {
        public GameWindow window;

        public GLWindow()
        {
            string dir = Path.GetDirectoryName(typeof(GLWindow).Assembly.Location);
            // If no folder up to the root holds Shaders, dir becomes null and Path.Combine throws.
            while (!Directory.Exists(Path.Combine(dir, "Shaders"))) { dir = Path.GetDirectoryName(dir); }
            Directory.SetCurrentDirectory(dir);
            window = new GameWindow(160, 90, GraphicsMode.Default, "tests", GameWindowFlags.Default, DisplayDevice.Default, 3, 3, GraphicsContextFlags.Default);
            window.Visible = false;
        }

        public void Use()
        {
            window.MakeCurrent();
        }

        public void Dispose()
        {
            window.Dispose();
        }

        public static float[] Read(PixelFormat format, int x, int y, int width = 1, int height = 1)
        {
            // Three floats a pixel for Rgb and one for other formats such as DepthComponent, with
            // rows starting at the bottom left.
            float[] pixels = new float[width * height * (format == PixelFormat.Rgb ? 3 : 1)];
            GL.ReadPixels(x, y, width, height, format, PixelType.Float, pixels);
            return pixels;
        }
    }

    [CollectionDefinition("GL")]
    public class GLCollection : ICollectionFixture<GLWindow>
    {
    }
}
