/*
 * Exposes the music position in seconds as the engine clock.
 */
namespace QualaVia.Engine
{
	static class Time
	{
		public static double now;

		public static float nowf()
		{
			return Music.GetPosition();
		}

		public static float GetNowFloat()
		{
			return Music.GetPosition();
		}
	}
}
