/*
 * Wraps one BASS stream in static state. Load opens the file, Play starts it and caches its
 * channel info, and GetPosition uses that info to turn the byte position into seconds.
 */
using System;
using Un4seen.Bass;

namespace QualaVia.Engine
{
	class Music
	{
		static int stream;
		public static BASS_CHANNELINFO channelInfo = new BASS_CHANNELINFO();

		public static void Load(string filename)
		{
			Bass.BASS_Init(-1, 44100, BASSInit.BASS_DEVICE_DEFAULT, IntPtr.Zero);
			// Float samples make each sample 4 bytes wide, which GetPosition relies on.
			stream = Bass.BASS_StreamCreateFile(filename, 0, 0, BASSFlag.BASS_STREAM_PRESCAN | BASSFlag.BASS_SAMPLE_FLOAT);
		}

		public static void Play()
		{
			if (stream != 0 && Bass.BASS_ChannelPlay(stream, false))
			{
				Bass.BASS_ChannelGetInfo(stream, channelInfo);
			}
			else
			{
				Console.WriteLine("Error={0}", Bass.BASS_ErrorGetCode());
			}
		}

		public static void Pause()
		{
			if (stream == 0 || !Bass.BASS_ChannelPause(stream))
			{
				Console.WriteLine("Error={0}", Bass.BASS_ErrorGetCode());
			}
		}

		public static void SetPosition(float seconds)
		{
			if (stream == 0 || !Bass.BASS_ChannelSetPosition(stream, seconds))
			{
				Console.WriteLine("Error={0}", Bass.BASS_ErrorGetCode());
			}
		}

		public static void Stop(float seconds)
		{
			if (stream == 0 || !Bass.BASS_ChannelStop(stream))
			{
				Console.WriteLine("Error={0}", Bass.BASS_ErrorGetCode());
			}
		}

		public static float GetPosition()
		{
			// Divides bytes by rate, channels and 4 bytes per sample. At 44100 Hz stereo, one
			// second is 352800 bytes: 352800 / 44100 / 2 / 4 = 1. Only a successful Play fills
			// channelInfo.
			return (float)((double)Bass.BASS_ChannelGetPosition(stream) / channelInfo.freq / channelInfo.chans / 4d);
		}
	}
}
