/*
 * Linearly interpolates floats: amount 0 gives value1, 1 gives value2, unclamped.
 */
namespace QualaVia.Engine
{
    static class Misc
    {
        static public float Lerp(float value1, float value2, float amount)
        {
            return value1 + (value2 - value1) * amount;
        }
    }
}
