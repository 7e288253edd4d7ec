using System.Linq;
using System.Threading;
using OpenTK.Graphics.OpenGL4;
using QualaVia.Demo;
using Xunit;

namespace QualaVia.Engine.Tests
{
    [Collection("GL")]
    public class DemoTests
    {
        GLWindow gl;
        public DemoTests(GLWindow gl) { this.gl = gl; }

        [Fact]
        public void StartsAndDrawsTheScene()
        {
            float[] pixels = null;
            using (var demo = new Qualavia())
            {
                int frames = 0;
                // Software GL takes a while for the first frames: look at the last one now and then
                // (Mesa keeps the back buffer after a swap).
                demo.UpdateFrame += (sender, e) =>
                {
                    if (++frames % 10 != 0) return;
                    GL.ReadBuffer(ReadBufferMode.Back);
                    pixels = GLWindow.Read(PixelFormat.Rgb, 0, 0, Qualavia.width, Qualavia.height);
                    if (pixels.Distinct().Count() > 50 || frames > 300) demo.Exit();
                };
                demo.Run(30);
            }
            // The background, the floor and the model: far more than one colour.
            Assert.True(pixels.Distinct().Count() > 50);
        }

        [Fact]
        public void SoundtrackClockRunsHoldsAndJumps()
        {
            Music.Load("Music/soundtrack.wav");
            Music.Play();
            Thread.Sleep(300);
            Assert.InRange(Time.nowf(), 0.25f, 1);
            Music.Pause();
            float paused = Time.nowf();
            Thread.Sleep(200);
            Assert.Equal(paused, Time.nowf());
            Music.SetPosition(5);
            Assert.Equal(5, Time.nowf(), 2);
            Music.Play();
            Thread.Sleep(200);
            Assert.InRange(Time.nowf(), 5.15f, 6);
        }
    }
}
