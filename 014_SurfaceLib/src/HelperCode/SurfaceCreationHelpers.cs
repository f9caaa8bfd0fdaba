/*
 * Turns one or more polygon outlines into bit masks laid over rectangles that are aligned to a
 * pixel grid. getEnvelopesAndMask handles each outline in parallel through getEnvelopeAndMask,
 * which snaps a padded bounding box to the grid and fills the outline with the scanline routine.
 * When there are several outlines, their masks are merged by UnionBitMasks onto one grid-snapped
 * envelope. GetDimensionsAndMask does the same for a single outline without padding. Every mask is
 * stored row by row with width = envelope width / pixelSize, and its first row is the top (highest
 * Y) of the envelope.
 */
using CommonLib.HelperCode;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using static NGettext.Wpf.Translation;

namespace SurfaceLib.HelperCode
{
    public static class SurfaceCreationHelpers
    {
        /// <summary>
        /// A single outline returns its own padded envelope and mask as they are. Two or more
        /// outlines get an envelope that covers them all and a mask merged by toggling.
        /// </summary>
        internal static KeyValuePair<Rect,BitArray> getEnvelopesAndMask(IEnumerable<IEnumerable<Point>> boundaries, double pixelSize, double padding)
        {
            double minX=double.MaxValue, minY=double.MaxValue, maxX=double.MinValue, maxY=double.MinValue;

            List<KeyValuePair<Rect, BitArray>> dimensionsAndMasks = new List<KeyValuePair<Rect, BitArray>>();
            // Parallel.ForEach finishes in any order, so the list order does not follow the input
            // order. The lock is needed because List<T>.Add is not thread-safe.
            Parallel.ForEach(boundaries, (boundary) =>
            {
                KeyValuePair<Rect, BitArray> dimensionAndMask = getEnvelopeAndMask(boundary, pixelSize, padding);
                lock (dimensionsAndMasks) { dimensionsAndMasks.Add(dimensionAndMask); }
            });

            if (dimensionsAndMasks.Count == 1)
            {
                return dimensionsAndMasks[0];
            }

            foreach(KeyValuePair<Rect, BitArray> dimensionsAndMask in dimensionsAndMasks)
            {
                minX = Math.Min(minX, dimensionsAndMask.Key.X);
                minY = Math.Min(minY, dimensionsAndMask.Key.Y);
                maxX = Math.Max(maxX, dimensionsAndMask.Key.X + dimensionsAndMask.Key.Width);
                maxY = Math.Max(maxY, dimensionsAndMask.Key.Y + dimensionsAndMask.Key.Height);
            }

            //Make sure the iteration for the length and width is best
            minX = Math.Floor(minX / pixelSize) * pixelSize;
            minY = Math.Floor(minY / pixelSize) * pixelSize;
            maxX = Math.Ceiling(maxX / pixelSize) * pixelSize;
            maxY = Math.Ceiling(maxY / pixelSize) * pixelSize;


            
            // The component envelopes are already grid-snapped, so the floor and ceiling above
            // mainly absorb floating error. For example, pieces spanning X 2..6 and 4..10 with
            // pixelSize 2 give an envelope at X 2 with width 8.
            Rect envelope = new Rect(minX, minY, maxX - minX, maxY - minY);

            // Orders the pairs so the masks with the most set cells come first.
            dimensionsAndMasks.Sort(compareBitArraysByTrueCountDesc);

            BitArray mask = UnionBitMasks(envelope, pixelSize, dimensionsAndMasks);

            return new KeyValuePair<Rect, BitArray>(envelope, mask);
        }

        /// <summary>
        /// Comparison for List.Sort that counts the set bits of both masks on every call. It
        /// returns -1 when x has more set bits, which gives descending order. Ties return 0, and
        /// List.Sort is not stable.
        /// </summary>
        static int compareBitArraysByTrueCountDesc(KeyValuePair<Rect,BitArray> x, KeyValuePair<Rect,BitArray> y)
        {
            int countTrueX = 0;
            for (int i = 0; i < x.Value.Count; i++) { countTrueX += (x.Value[i] == true ? 1 : 0); }
            int countTrueY = 0;
            for (int i = 0; i < y.Value.Count; i++) { countTrueY += (y.Value[i] == true ? 1 : 0); }

            if (countTrueX > countTrueY) { return -1; }
            if (countTrueX < countTrueY) { return 1; }
            return 0;
        }

        /// <summary>
        /// Merges masks onto the envelope grid by toggling. A cell that is set in an odd number of
        /// inputs ends true, and one set in an even number ends false, so the overlap of two
        /// outlines is left empty. Each input rectangle must lie inside the envelope at
        /// grid-aligned positions.
        /// </summary>
        public static BitArray UnionBitMasks(Rect envelope, double pixelSize, List<KeyValuePair<Rect,BitArray>> dimensionsAndMasks)
        {
            int height = Convert.ToInt32(envelope.Height / pixelSize);
            int width = Convert.ToInt32(envelope.Width / pixelSize);

            BitArray mask = new BitArray(height * width);

            foreach(KeyValuePair<Rect,BitArray> dimensionsAndMask in dimensionsAndMasks)
            {
                int width_t = Convert.ToInt32(dimensionsAndMask.Key.Width / pixelSize);
                int height_t = Convert.ToInt32(dimensionsAndMask.Key.Height / pixelSize);
                // xStart counts columns from the left of the envelope. yStart counts rows down
                // from its top, because mask row 0 is the top. Example: an envelope at Y 0 with
                // height 10 and a piece at Y 4 with height 4, at pixelSize 2, give yStart = (10 -
                // 8) / 2 = 1.
                int xStart = Convert.ToInt32((dimensionsAndMask.Key.X - envelope.X) / pixelSize);
                int yStart = Convert.ToInt32((envelope.Y + envelope.Height - (dimensionsAndMask.Key.Y + dimensionsAndMask.Key.Height)) / pixelSize);

                for(int x = 0; x<width_t; x++)
                {
                    for (int y = 0; y < height_t; y++)
                    {
                        // idx_t indexes the piece's own row-major mask, and idx indexes the same
                        // cell in the envelope mask.
                        int idx_t = y * width_t + x;
                        int idx = (yStart + y) * width + (xStart + x);
                        bool val = dimensionsAndMask.Value[idx_t];
                        if (mask[idx] && val)
                        {
                            mask[idx] = false;
                        }
                        else if (val)
                        {
                            mask[idx] = true;
                        }
                    }
                }
            }
            return mask;
        }

        /// <summary>
        /// Widens the bounding box by padding on every side and snaps it outward to multiples of
        /// pixelSize. Example: X 3.2..7.9 with padding 1 and pixelSize 2 gives floor(1.1)*2 = 2 and
        /// ceil(4.45)*2 = 10. It then rasterizes a list copy, so appending the closing point never
        /// touches the caller's sequence.
        /// </summary>
        private static KeyValuePair<Rect, BitArray> getEnvelopeAndMask(IEnumerable<Point> boundary, double pixelSize, double padding)
        {
            double xmin = Double.MaxValue, ymin = Double.MaxValue, xmax = Double.MinValue, ymax = Double.MinValue;
            foreach(Point point in boundary)
            {
                xmin = Math.Min(xmin, point.X);
                ymin = Math.Min(ymin, point.Y);
                xmax = Math.Max(xmax, point.X);
                ymax = Math.Max(ymax, point.Y);
            }

            xmin = Math.Floor((xmin - padding) / pixelSize) * pixelSize;
            ymin = Math.Floor((ymin - padding) / pixelSize) * pixelSize;
            xmax = Math.Ceiling((xmax + padding) / pixelSize) * pixelSize;
            ymax = Math.Ceiling((ymax + padding) / pixelSize) * pixelSize;


            Rect envelope = new Rect(xmin, ymin, xmax - xmin, ymax - ymin);
            BitArray mask = GetBitMaskFromBoundaryUsingScanline(boundary.ToList(), envelope, pixelSize);

            return new KeyValuePair<Rect, BitArray>(envelope, mask);
        }

        /// <summary>
        /// Works like getEnvelopeAndMask without padding. It passes the caller's list itself, so
        /// the scanline routine may append the first point to that list to close the outline.
        /// </summary>
        public static KeyValuePair<Rect, BitArray> GetDimensionsAndMask(List<Point> boundary, double pixelSize)
        {
            //Get the envelope of the boundary
            double xmin = Double.MaxValue, ymin = Double.MaxValue, xmax = Double.MinValue, ymax = Double.MinValue;
            for (int i = 0; i < boundary.Count; i++)
            {
                xmin = Math.Min(xmin, boundary[i].X);
                ymin = Math.Min(ymin, boundary[i].Y);
                xmax = Math.Max(xmax, boundary[i].X);
                ymax = Math.Max(ymax, boundary[i].Y);
            }

            xmin = Math.Floor(xmin / pixelSize) * pixelSize;
            ymin = Math.Floor(ymin / pixelSize) * pixelSize;
            xmax = Math.Ceiling(xmax / pixelSize) * pixelSize;
            ymax = Math.Ceiling(ymax / pixelSize) * pixelSize;


            Rect envelope = new Rect(xmin, ymin, xmax - xmin, ymax - ymin);
            BitArray mask = GetBitMaskFromBoundaryUsingScanline(boundary, envelope, pixelSize);

            return new KeyValuePair<Rect, BitArray>(envelope, mask);
        }

        /// <summary>
        /// Scanline fill. For each non-horizontal edge it finds the rows whose centre line the edge
        /// crosses and records a snapped x crossing for each row. Then, row by row, the sorted
        /// crossings are paired as enter/exit spans and the cells between them are set. The
        /// envelope origin and size must not be negative.
        /// </summary>
        public static BitArray GetBitMaskFromBoundaryUsingScanline(List<Point> boundary, Rect envelope, double pixelSize)
        {
            ExceptionHelper.ThrowIfArgNullOrEmpty(boundary, "boundary", "Failed to make boundary mask, boundary doesn't exist.");
            if(pixelSize < 0)
            {
                throw new InvalidOperationException(string.Format("Failed to make boundary mask, pixel size can't be negative({0}).", pixelSize));
            }

            if(envelope.Height < 0 || envelope.Width < 0 || envelope.X < 0 || envelope.Y < 0)
            {
                throw new InvalidOperationException(_("Failed to make a boundary mask because the envelope is invalid.") + string.Format(" ({0}, {1}, {2}x{3})\n", 
                    envelope.X, envelope.Y, envelope.Height, envelope.Width) +
                    _("This is usually caused by selecting the wrong projection.") + " " +
                    _("Please select a different projection and try again."));
            }

            //Intialize bitmask
            int height = Convert.ToInt32(envelope.Height / pixelSize);
            int width = Convert.ToInt32(envelope.Width / pixelSize);
            // Convert.ToInt32 rounds to the nearest integer, so a quotient such as 4.9999999 from
            // floating division becomes 5 rather than being cut down to 4.
            BitArray bitmask = new BitArray(height * width);

            //Add the end, beginning vertex to end if missing
            if (boundary[0].X != boundary[boundary.Count - 1].X || boundary[0].Y != boundary[boundary.Count - 1].Y) { boundary.Add(boundary[0]); }




            //Sample the grid lines of the envelope. Start sampling half a unit away from edge of envelop and every whole unit from there. 

            double offset = 0.5 * pixelSize;
            // Maps a row index, counted up from the bottom of the envelope, to the x positions
            // where edges cross that row's centre line.
            Dictionary<int, List<double>> xIntercepts = new Dictionary<int, List<double>>();

            //Determing X intercepts of all grid lines
            for (int i = 0; i < boundary.Count - 1; i++)
            {
                if (boundary[i].Y == boundary[i + 1].Y) { continue; }//Ignore horizontal lines

                Point minYpt = boundary[i].Y < boundary[i + 1].Y ? boundary[i] : boundary[i + 1];
                Point maxYpt = boundary[i].Y < boundary[i + 1].Y ? boundary[i + 1] : boundary[i];

                // start_y is the centre of the row holding the lower endpoint, and num is the
                // number of further row centres up to the row holding the upper endpoint. Example:
                // envelope Y 0, pixelSize 1 and an edge spanning Y 0.2..2.7 give start_y 0.5 and
                // num (3 - 0.5 - 0.5) = 2, so rows 0 to 2 with centres 0.5, 1.5 and 2.5.
                double start_y = envelope.Y + Math.Floor((minYpt.Y - envelope.Y) / pixelSize) * pixelSize + offset;
                int num = Convert.ToInt32((envelope.Y + Math.Ceiling((maxYpt.Y - envelope.Y) / pixelSize) * pixelSize - offset - start_y) / pixelSize);

                for (int t=0; t<=num; t++)
                {
                    int row = Convert.ToInt32(Math.Floor((minYpt.Y - envelope.Y) / pixelSize)) + t;
                    // Computed from the row index, so every edge tests the identical row centre.
                    double cy = envelope.Y + row * pixelSize + offset;
                    // The lower end is exclusive and the upper end inclusive. A vertex that lies
                    // exactly on a row centre therefore adds one crossing where the outline passes
                    // through it, and zero or two crossings at a local low or high, which keeps
                    // the count for each row even.
                    if (minYpt.Y < cy && cy <= maxYpt.Y)
                    {
                        // Keys are whole row indices counted up from the envelope bottom, so
                        // lookups below do not depend on floating-point row centres.
                        if (!xIntercepts.ContainsKey(row)) { xIntercepts.Add(row, new List<double>()); }
                        // Linear interpolation of the edge's x at the row centre height.
                        double cx = minYpt.X + (maxYpt.X - minYpt.X) * (cy - minYpt.Y) / (maxYpt.Y - minYpt.Y);
                        // Snaps the crossing to the nearest grid line, rounding halves away from
                        // zero, then shifts it half a pixel onto a cell centre. With envelope X 0
                        // and pixelSize 1, a crossing at 2.4 becomes 2.5, and one at 2.5 becomes
                        // 3.5.
                        cx = envelope.X + Math.Round((cx-envelope.X)/pixelSize, MidpointRounding.AwayFromZero) * pixelSize +  offset;
                        xIntercepts[row].Add(cx);
                    }
                }
            }

            //Colect my bitmask
            for(int y=0; y<height; y++)
            {
                // Output row y is counted down from the top, so it reads intercept row height-1-y.
                int row = height - 1 - y;
                if(!xIntercepts.ContainsKey(row)) { continue; }
                List<double> xIntercepts_t = xIntercepts[row];
                // Sorting pairs the crossings left to right into enter and exit positions.
                xIntercepts_t.Sort();
                // An odd count means an open or self-touching outline.
                if (xIntercepts_t.Count % 2 != 0) { throw new Exception("Something is wrong with this set of x intercepts!"); }

                for (int i = 0; i < xIntercepts_t.Count / 2; i++)
                {
                    // Example: crossings at 1.5 and 3.5 with envelope X 0 and pixelSize 1 give
                    // start column (1.5 - 0.5) = 1 and two bits, columns 1 and 2, covering x from
                    // 1 to 3.
                    double xSta = xIntercepts_t[2 * i];
                    double xEnd = xIntercepts_t[2 * i + 1];
                    // Spans that lie wholly left of zero are skipped, and a start left of zero is
                    // clamped to zero.
                    if (xSta < 0 && xEnd < 0) { continue; }
                    xSta = Math.Max(0, xSta);

                    //number of bits to set
                    int num = Convert.ToInt32((xEnd - xSta) / pixelSize);

                    //Start of bit set
                    int start = y * width + Convert.ToInt32((xSta - envelope.X - offset) / pixelSize);
                    // The bound on row y stops a span that runs past the right edge from spilling
                    // into the next row.
                    for (int t = 0; t < num && (start + t) < (y + 1) * width; t++)
                    {
                        bitmask[start + t] = true;
                    }
                }
            }

            return bitmask;
        }
    }
}
