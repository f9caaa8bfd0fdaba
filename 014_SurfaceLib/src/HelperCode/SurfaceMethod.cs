namespace SurfaceLib.HelperCode
{
    /// <summary>
    /// This enumerator refers to the type of methods that can be used to construct surfaces from an X Y Z point cloud
    /// </summary>
    public enum SurfaceMethod
    {
        /// <summary>
        /// Constructs a surface by linearally interpolating the nearest three triangles. Results in slightly over locally flat surfaces.
        /// </summary>
        NearestNeighbour = 1,

        /// <summary>
        /// Constructs a surface by maching where the height is linearlally interpolated along the line between the closeset pair of points
        /// </summary>
        NearestTwo = 2,

        /// <summary>
        /// Finds the closest three points and constructs a flat plane going through the three points. If cross product is zero, uses the closest two points. Instead of flat can consider constucting a sphere going through the three points to generate the surface
        /// </summary>
        NearestThree = 3,
    }


}
