using System.Windows;

namespace SurfaceLib {
	/// <summary>Utilities for producing Haul (or Mass Haul routing) when creating surfaces</summary>
	/// <remarks>The types to include are:
	/// <code>
	/// <results>
	///		<startPoint>x,y</startPoint>
	///		<endPoint>x,y</endPoint>
	///		<volume>d</volume>
	///		<length>d</length>
	/// </results>	
	///	</code>
	///</remarks>
	public class HaulTrip {
		/// <summary>
		/// The UTM location that the material starts at, usually a pixel location where the DEM has a negative value (a cut). 
		/// </summary>
		public readonly Point UtmFrom;


		/// <summary>
		/// The UTM location that the material stops at, usually a pixel location where the DEM has a positive value (a fill). 
		/// </summary>
		public readonly Point UtmTo;

		/// <summary> The volume moved along this path</summary>
		public readonly double Volume;

		/// <summary>
		/// Create a hauler result
		/// </summary>
		/// <param name="utmFrom"></param>
		/// <param name="utmTo"></param>
		/// <param name="dirtVolume"></param>
		public HaulTrip(Point utmFrom, Point utmTo, double dirtVolume) {
			// A trip is read as moving material from UtmFrom to UtmTo.
			this.UtmFrom = utmFrom;
			this.UtmTo = utmTo;
			this.Volume = dirtVolume;
		}

		/// <summary>The length of this hauling trip</summary>
		public double Length => (this.UtmTo - this.UtmFrom).Length;
	}
}
