using OpenTK;

namespace QualaVia.Engine
{
	/// <summary>
	/// Starts empty, with min above and max below any vertex, so the first vertex sets both.
	/// </summary>
	class BoundingBox
	{
		public Vector3 min = new Vector3(float.MaxValue);
		public Vector3 max = new Vector3(float.MinValue);

		/// <summary>
		/// Widens this box to hold other.
		/// </summary>
		public void CompareAndChange(BoundingBox other)
		{
			min = Vector3.ComponentMin(min, other.min);
			max = Vector3.ComponentMax(max, other.max);
		}
	}
}
