// Stand-in for the BASS audio library, whose native library and a sound device are not here. It
// makes no sound: a stream reads its WAV header for rate, channels and length, and keeps a clock
// that runs only while playing and stops at the end of the data. Positions are given in bytes of
// 4-byte float samples, as a stream made with BASS_SAMPLE_FLOAT reports them.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Un4seen.Bass
{
    public enum BASSInit { BASS_DEVICE_DEFAULT = 0 }

    [Flags]
    public enum BASSFlag { BASS_DEFAULT = 0, BASS_SAMPLE_FLOAT = 0x100, BASS_STREAM_PRESCAN = 0x20000 }

    public enum BASSError { BASS_OK, BASS_ERROR_FILEOPEN, BASS_ERROR_HANDLE, BASS_ERROR_POSITION, BASS_ERROR_FILEFORM }

    public class BASS_CHANNELINFO
    {
        public int freq;
        public int chans;
    }

    public static class Bass
    {
        class Stream
        {
            public int freq, chans;
            public double length, start;  // seconds
            public Stopwatch playing = new Stopwatch();

            public double Position() { return Math.Min(start + playing.Elapsed.TotalSeconds, length); }
        }

        static Dictionary<int, Stream> streams = new Dictionary<int, Stream>();
        static BASSError error = BASSError.BASS_OK;

        /// <summary>
        /// Always succeeds here and ignores its device, rate and window, unlike BASS, which returns
        /// false when it cannot open the sound device.
        /// </summary>
        public static bool BASS_Init(int device, int freq, BASSInit flags, IntPtr win)
        {
            return Ok();
        }

        /// <summary>
        /// Here offset, length and flags are ignored and only a RIFF WAVE file opens, whereas BASS
        /// streams length bytes from offset in the file and also opens MP3, OGG and other formats.
        /// </summary>
        public static int BASS_StreamCreateFile(string file, long offset, long length, BASSFlag flags)
        {
            if (!File.Exists(file)) { error = BASSError.BASS_ERROR_FILEOPEN; return 0; }
            using (var reader = new BinaryReader(File.OpenRead(file)))
            {
                if (reader.BaseStream.Length < 12 || Encoding.ASCII.GetString(reader.ReadBytes(4)) != "RIFF" || Encoding.ASCII.GetString(reader.ReadBytes(8), 4, 4) != "WAVE")
                {
                    error = BASSError.BASS_ERROR_FILEFORM;
                    return 0;
                }
                var stream = new Stream();
                int bytesPerSecond = 0;
                // Chunks follow one another as a 4-letter id and a length; only fmt and data are read.
                while (reader.BaseStream.Length - reader.BaseStream.Position >= 8)
                {
                    string id = Encoding.ASCII.GetString(reader.ReadBytes(4));
                    int size = reader.ReadInt32();
                    long next = reader.BaseStream.Position + size + (size & 1);
                    if (id == "fmt ")
                    {
                        reader.ReadInt16();
                        stream.chans = reader.ReadInt16();
                        stream.freq = reader.ReadInt32();
                        bytesPerSecond = reader.ReadInt32();
                    }
                    else if (id == "data" && bytesPerSecond > 0)
                    {
                        stream.length = (double)size / bytesPerSecond;
                        streams[streams.Count + 1] = stream;
                        Ok();
                        return streams.Count;
                    }
                    reader.BaseStream.Position = next;
                }
            }
            error = BASSError.BASS_ERROR_FILEFORM;
            return 0;
        }

        static bool Ok()
        {
            error = BASSError.BASS_OK;
            return true;
        }

        static Stream Get(int handle)
        {
            Stream stream;
            error = streams.TryGetValue(handle, out stream) ? BASSError.BASS_OK : BASSError.BASS_ERROR_HANDLE;
            return stream;
        }

        public static bool BASS_ChannelPlay(int handle, bool restart)
        {
            var stream = Get(handle);
            if (stream == null) return false;
            if (restart) { stream.start = 0; stream.playing.Reset(); }
            stream.playing.Start();
            return true;
        }

        public static bool BASS_ChannelPause(int handle)
        {
            var stream = Get(handle);
            if (stream == null) return false;
            stream.start = stream.Position();
            stream.playing.Reset();
            return true;
        }

        public static bool BASS_ChannelStop(int handle)
        {
            return BASS_ChannelPause(handle);
        }

        public static bool BASS_ChannelSetPosition(int handle, double seconds)
        {
            var stream = Get(handle);
            if (stream == null) return false;
            if (seconds < 0 || seconds > stream.length) { error = BASSError.BASS_ERROR_POSITION; return false; }
            stream.start = seconds;
            if (stream.playing.IsRunning) stream.playing.Restart(); else stream.playing.Reset();
            return true;
        }

        public static long BASS_ChannelGetPosition(int handle)
        {
            var stream = Get(handle);
            if (stream == null) return -1;
            return (long)(stream.Position() * stream.freq * stream.chans * 4);
        }

        public static bool BASS_ChannelGetInfo(int handle, BASS_CHANNELINFO info)
        {
            var stream = Get(handle);
            if (stream == null) return false;
            info.freq = stream.freq;
            info.chans = stream.chans;
            return true;
        }

        public static BASSError BASS_ErrorGetCode()
        {
            return error;
        }
    }
}
