namespace SurfaceLib {
	/// <summary>Represents the volume of dirt moved between a low and high pair of distances</summary>
	public class DistanceBin {
		/// <summary>The total volume of dirt in this distance bin</summary>
		public readonly double TotalVolume;
		/// <summary>The low edge of this distance bin</summary>
		public readonly double DistanceLow;
		/// <summary>The volume-averaged distance of all volumes in this bin</summary>
		public readonly double DistanceAverage;
		/// <summary>The high edge of this distance bin</summary>
		public readonly double DistanceHigh;

		/// <summary>Create a distance bin</summary>
		/// <param name="distanceLow">The low edge of this distance bin</param>
		/// <param name="distanceHigh">The high edge of this distance bin</param>
		/// <param name="totalVolume">The total volume of dirt in this distance bin</param>
		/// <param name="totalVolumeDistance">The sum of all volume*distances</param>
		public DistanceBin(double distanceLow, double distanceHigh, double totalVolume, double totalVolumeDistance) {
			// An empty bin has no volume to average by, so its average is reported as the bin
			// midpoint, e.g. 10..20 gives 15, instead of dividing by zero.
			if (totalVolume > 0)
				DistanceAverage = totalVolumeDistance / totalVolume;
			else
				DistanceAverage = 0.5 * (distanceLow + distanceHigh);
			// All fields are readonly, so a bin never changes after this constructor.
			this.TotalVolume = totalVolume;
			this.DistanceLow = distanceLow;
			this.DistanceHigh = distanceHigh;
		}

		/// <summary>The width of this distance bin</summary>
		public double DistanceSpan { get { return this.DistanceHigh - this.DistanceLow; } }
	}
}
