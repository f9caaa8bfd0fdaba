using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using static NGettext.Wpf.Translation;

namespace OptimisationHelpers;

/// <summary>
/// A grid of elevations indexed [row, col]. A missing pixel holds NullValue, which is matched by
/// exact equality.
/// </summary>
public class Field : INotifyPropertyChanged
{
    public const double MetresPerFoot = 0.3048;

    public double[,] Elevations { get; }
    public int Rows { get; }
    public int Cols { get; }
    public double NullValue { get; } = double.MinValue;
    public double PixelSizeX { get; } = 1.0;
    public double PixelSizeY { get; } = 1.0;
    public string Name = string.Empty;
    public double? TotalCut = null;
    public double? TotalFill = null;
    public int? SolverExitStatus { get; set; } = null;

    /// <summary>
    /// pixelSizeY falls back to pixelSizeX for square pixels. The survey array is stored by
    /// reference, so writes through the indexer change the caller's array.
    /// </summary>
    public Field(double[,] survey, double pixelSizeX, double? pixelSizeY = null, double nullValue = double.MinValue)
    {
        NullValue = nullValue;
        Elevations = survey;
        Rows = Elevations.GetLength(0);
        Cols = Elevations.GetLength(1);
        PixelSizeX = pixelSizeX;
        PixelSizeY = pixelSizeY ?? pixelSizeX;
    }

    /// <summary>
    /// Create a copy of <paramref name="original"/> with the specified new elevation data.
    /// Useful for versioning results of processes applied to the original field.  No pixel-size verification is performed.
    /// </summary>
    /// <param name="original">Original field - size, pixel size, and null value will be copied.</param>
    /// <param name="newSurvey">Updated version of the original, e.g. with new cut/fill or drain pass</param>
    /// <exception cref="ArgumentOutOfRangeException">Thrown if row or column counts mismatch with the original</exception>
    public Field(Field original, double[,] newSurvey)
    {
        // Copies size, pixel sizes, null value and solver status. Name and the cut/fill totals
        // start empty on the copy.
        NullValue = original.NullValue;
        Elevations = newSurvey;
        PixelSizeX = original.PixelSizeX;
        PixelSizeY = original.PixelSizeY;
        Rows = original.Rows;
        Cols = original.Cols;
        SolverExitStatus = original.SolverExitStatus;
        if (Rows != newSurvey.GetLength(0))
            throw new ArgumentOutOfRangeException(_("Original field has {0} rows, but newSurvey has {1} rows.", original.Rows, newSurvey.GetLength(0)));
        if (Cols != newSurvey.GetLength(1))
            throw new ArgumentOutOfRangeException(_("Original field has {0} columns, but newSurvey has {1} columns.", original.Cols, newSurvey.GetLength(1)));
    }

    public double? this[int row, int col]
    {
        // Maps NullValue to null on read and null back to NullValue on write.
        get => Elevations[row, col] == NullValue ? null : Elevations[row, col];
        set => Elevations[row, col] = value ?? NullValue;
    }

    /// <summary>
    /// Returns a modified copy of this field, where the specified cuts and fills have been applied to the elevation data
    /// and the total cuts and fills have been recorded.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException">Thrown if <paramref name="cutFills"/> does not match the field size</exception>
    public Field CopyAndApplyCutFill(double[,] cutFills)
    {
        // A null argument gives a null result, not an exception.
        if (cutFills is null) return null;
        if (Rows != cutFills.GetLength(0) || Cols != cutFills.GetLength(1))
            throw new ArgumentOutOfRangeException(nameof(cutFills), _("Argument {0} must have the same size as the original field.", nameof(cutFills)));
        double[,]? cutFillElevations = CombineOriginalAndCutFills(Elevations, cutFills, NullValue, out double cut, out double fill);
        // The totals are recorded on this field, not on the returned copy, because the copy
        // constructor does not carry them over.
        TotalCut = cut;
        TotalFill = fill;

        return new Field(this, cutFillElevations);
    }

    public override string ToString() => ToString("0.000");

    public string ToString(string format, string separator = "\t")
    {
        var result = new StringBuilder();
        for (int row = 0; row < Rows; row++)
        {
            for (int col = 0; col < Cols; col++)
            {
                double? value = this[row, col];
                if (value is not null)
                {
                    // The "+-" format prints only the sign of each elevation.
                    if(format == "+-")
                        result.Append(value > 0 ? "+" : value < 0 ? "-" : "0");
                    else 
                        result.Append(value.Value.ToString(format));
                }
                // A separator follows every cell, including null and last cells, so columns stay
                // aligned.
                result.Append(separator);
            }
            result.AppendLine();
        }
        return result.ToString();
    }

    /// <summary>
    /// Construct a cut/fill field where all pixels are in either the cut volume or fill volume (maybe both),
    /// based on a vector of magnitudes and a vector of region specifiers.  Any pixel not specifically implicated
    /// in cut or fill will be 0.
    /// </summary>
    public static double[,] ConstructCutFill(double[] vals, List<(OmniVarType type, int row, int col)> vars, Field? fixedPixels, Field field)
    {
        // Starts from the fixed-pixel differences and then applies cut (subtract) and fill (add)
        // per variable. Other variable types are ignored. vars must have at least as many entries
        // as vals.
        double[,] result = new double[field.Rows, field.Cols];

        if (fixedPixels is not null)
        {
            for (int row = 0; row < field.Rows; row++)
                for (int col = 0; col < field.Cols; col++)
                {
                    double? pixel = fixedPixels[row, col];
                    double? elevation = field[row, col];
                    if (pixel is not null && elevation is not null)
                        result[row, col] = pixel.Value - elevation.Value;
                }
        }

        for (int index = 0; index < vals.Length; index++)
        {
            double value = vals[index];
            var (varType, row, col) = vars[index];
            if (varType == OmniVarType.Cut)
                result[row, col] -= value;
            else if (varType == OmniVarType.Fill)
                result[row, col] += value;
        }
        return result;
    }

    /// <summary>
    /// Given a set of pixels containing elevations that will be used for a drain over a specific starting field,
    /// construct the cut-fill elements that would need to be introduced to create the drain.
    /// The drain consists of up cut/down fill pairs for each pixel.  Add the channel optimum depth to show
    /// it as a zero-height target.
    /// </summary>
    public static double[] ConstructDrainUpLow(double[] values, double optimumDepth)
    {
        // values holds interleaved pairs per pixel, and a trailing odd element is ignored. For
        // example, [0.2, 0.5] with optimumDepth 0.3 gives -0.2 + 0.5 - 0.3 = 0.0.
        var result = new double[values.Length / 2];
        for (int i = 0; i < result.Length; i++)
        {
            result[i] -= values[2 * i];
            result[i] += values[2 * i + 1];
            result[i] -= optimumDepth;
        }
        return result;
    }

    /// <summary>
    /// Given a set of pixels containing target elevations that will be used for a drain over a specific starting field,
    /// construct the cut-fill elements that would need to be introduced to create the drain.
    /// The drain consists of up fill/down cut pairs for each pixel
    /// </summary>
    public static double[] ConstructDrainCutFill(double[] values)
    {
        // Even entries add and odd entries subtract. For example, [0.5, 0.2] gives 0.3.
        var result = new double[values.Length / 2];
        for (int i = 0; i < result.Length; i++)
        {
            result[i] += values[2 * i];
            result[i] -= values[2 * i + 1];
        }
        return result;
    }

    /// <summary>
    /// The totals are gross, not net. For example, [0.5, 0.2] yields fill 0.5, cut 0.2 and a result
    /// of 0.3.
    /// </summary>
    public static double[] ConstructDrainCutFill(double[] vals, out double totalCut, out double totalFill)
    {
        var result = new double[vals.Length / 2];
        totalCut = 0;
        totalFill = 0;
        for (int i = 0; i < result.Length; i++)
        {
            result[i] += vals[2 * i];
            totalFill += vals[2 * i];
            result[i] -= vals[2 * i + 1];
            totalCut += vals[2 * i + 1];
        }
        return result;
    }

    /// <summary>
    /// Copy the original values and then add the cutfill values to them and return the new array.
    /// </summary>
    /// <exception cref="ArgumentException">Thrown if the arrays differ in length</exception>
    public static double[] AddCutFillToDrain(double[] original, double[] cutFills)
    {
        if (original.Length != cutFills.Length)
            throw new ArgumentException(_("Drain elevation array and cuts/fills must have the same number of elements"));
        // Cloned so the caller's array is left unchanged.
        var result = original.Clone() as double[];
        for (int i = 0; i < original.Length; i++)
            result[i] += cutFills[i];
        return result;
    }

    /// <summary>
    /// Copy the original values and then add the cutfill values to them and return the new array.
    /// </summary>
    /// <exception cref="ArgumentException">Thrown if the arrays differ in length</exception>
    public static double[] AddCutFillToDrain(double[] original, double[] cutFills, out double totalCut, out double totalFill)
    {
        if (original.Length != cutFills.Length)
            throw new ArgumentException(_("Drain elevation array and cuts/fills must have the same number of elements"));

        var result = original.Clone() as double[];

        totalCut = 0;
        totalFill = 0;
        for (int i = 0; i < original.Length; i++)
        {
            double cf = cutFills[i];
            // Both totals are positive magnitudes, so a -0.3 entry adds 0.3 to totalCut. A zero
            // entry counts as fill and adds nothing.
            if (cf > 0)
                totalFill += cf;
            else
                totalCut -= cf;
            result[i] += cf;
        }

        return result;
    }

    /// <summary>
    /// cutFills must be at least as large as original. CopyAndApplyCutFill checks the sizes before
    /// calling.
    /// </summary>
    public static double[,] CombineOriginalAndCutFills(double[,] original, double[,] cutFills, double nullValue, out double sumCuts, out double sumFills)
    {
        var rows = original.GetLength(0);
        var cols = original.GetLength(1);

        sumCuts = 0;
        sumFills = 0;

        double[,] result = new double[rows, cols];

        for (int r = 0; r < rows; r++)
            for (int c = 0; c < cols; c++)
            {
                double orig = original[r, c];
                double cutFill = cutFills[r, c];
                // If either pixel is a null, the original value is kept
                if (orig == nullValue || cutFill == nullValue)
                    result[r, c] = orig;
                else
                {
                    result[r, c] = orig + cutFill;
                    // Null pixels add nothing to either sum.
                    if (cutFill < 0)
                        sumCuts -= cutFill;
                    else
                        sumFills += cutFill;
                }
            }

        return result;
    }

    /// <summary>
    /// Builds OpenSCAD source with one marker per pixel: old height, new height and a bar between.
    /// design must be at least orig's size. Pixels null in orig are skipped, and pixels null in
    /// design are drawn at height 0.
    /// </summary>
    public static string ToOSCAD(
        Field orig,
        Field design,
        double zScale = 1.0,
        (double x, double y, double z)? offset = null,
        Func<double, double, double, (double r, double g, double b, double a)>? origColors = null,
        Func<double, double, double, (double r, double g, double b, double a)>? designColors = null,
        Func<double, double, double, (double r, double g, double b, double a)>? rodColors = null
    )
    {
        double pixSizeX = orig.PixelSizeX;
        double pixSizeY = orig.PixelSizeY;
        (double origLo, double origHi) = orig.GetExtrema();
        (double desLo, double desHi) = design.GetExtrema();
        // The colour callbacks get (lo, h, hi) over the combined range of both fields.
        double lo = Math.Min(origLo, desLo);
        double hi = Math.Max(origHi, desHi);
        double hDelta = hi - lo;

        offset ??= (0.0, 0.0, 0.0);

        origColors ??= (lo, h, up) => (0.5, 0.5, 0.5, 0.5);
        designColors ??= (lo, h, up) => ((h - lo) / hDelta, 0, (up - h) / hDelta, 1.0);
        rodColors ??= (lo, h, up) => (1.0, 1.0, 0.0, 0.2);

        // Invariant formatting keeps decimal points as dots whatever the culture. Emits $fn = 12
        // for sphere and cylinder resolution.
        var body = new StringBuilder("$f" + FormattableString.Invariant($"n = 12; pX = {pixSizeX}; pY = {pixSizeY};\n"));
        body.Append( "module h(x, y, h1, h2, cOld, cNew, cBar) {\n    hLo = min(h1, h2);\n    hHi = max(h1, h2);\n    color(cNew)translate([x,y,h2])scale([pX,pY,0.3])sphere(0.5);\n    color(cBar)translate([x,y,hLo])scale([pX,pY,1])cylinder(d=0.5,h=hHi-hLo);\n    color(cOld)translate([x,y,h1])scale([pX,pY,0.3])sphere(0.5);}\n\n");

        for (int r = 0; r < orig.Rows; r++)
        {
            for (int c = 0; c < orig.Cols; c++)
            {
                double? origElev = orig[r, c];
                double? desElev = design[r, c];
                if (origElev is null)
                    continue;
                (double origR, double origG, double origB, double origA) = origColors(lo, origElev.Value, hi);
                (double rodR, double rodG, double rodB, double rodA) = rodColors(lo, 0.5 * (origElev.Value + desElev.GetValueOrDefault()), hi);
                (double desR, double desG, double desB, double desA) = designColors(lo, desElev.GetValueOrDefault(), hi);
                // The z offset is added before scaling, so it is scaled too. Offsets on x and y
                // are not. Columns map to x and rows to y.
                double z1 = zScale * (origElev.Value + offset.Value.z);
                double z2 = zScale * (desElev.GetValueOrDefault() + offset.Value.z);
                double x = c * pixSizeX + offset.Value.x;
                double y = r * pixSizeY + offset.Value.y;
                body.AppendLine(FormattableString.Invariant(
                    $"h({x},{y},{z1},{z2},[{origR},{origG},{origB},{origA}],[{desR},{desG},{desB},{desA}],[{rodR},{rodG},{rodB},{rodA}]);"
                ));
            }
            body.AppendLine();
        }
        return body.ToString();
    }

    /// <summary>
    /// Construct an array containing the specified height for all cells.
    /// The standard process of reading from a raster file should prevent
    /// the caller from supplying pixel sizes or null values, but maybe
    /// we want to make the modules more extensible later, and supplying
    /// sane defaults is always better than NPE.
    /// </summary>
    public static Field MakeFlatField(int rows, int cols, double? height, double pixelSizeX, double pixelSizeY, double nullValue = double.MinValue)
    {
        double[,] result = new double[rows, cols];
        for (int row = 0; row < rows; row++)
            for (int col = 0; col < cols; col++)
                result[row, col] = height ?? nullValue;
        return new Field(result, pixelSizeX, pixelSizeY, nullValue);
    }

    /// <summary>
    /// Computes X-direction slopes.  The array will have size [Rows, Cols - 1].
    /// </summary>
    public double[,] AllXSlopes()
    {
        var result = new double[Rows, Cols - 1];
        // The result is in percent. For example, a 0.05 m rise over a 2 m pixel gives 2.5%. Raw
        // Elevations are used, so NullValue pixels are not skipped.
        double conversionFactor = 100.0 / PixelSizeX;
        for (int row = 0; row < Rows; row++)
            for (int col = 0; col < Cols - 1; col++)
                result[row, col] = (Elevations[row, col + 1] - Elevations[row, col]) * conversionFactor;
        return result;
    }

    /// <summary>
    /// Computes Y-direction slopes.  The array will have size [Rows - 1, Cols].
    /// </summary>
    public double[,] AllYSlopes()
    {
        var result = new double[Rows - 1, Cols];
        // The result is in percent per PixelSizeY, taken from row to row.
        double conversionFactor = 100.0 / PixelSizeY;
        for (int row = 0; row < Rows - 1; row++)
            for (int col = 0; col < Cols; col++)
                result[row, col] = (Elevations[row + 1, col] - Elevations[row, col]) * conversionFactor;
        return result;
    }

    public (double min, double max) GetExtrema()
    {
        // An all-null field returns (+infinity, -infinity). Comparisons with a null pixel are
        // false, so null pixels are skipped.
        double min = double.PositiveInfinity;
        double max = double.NegativeInfinity;
        for (int r = 0; r < Rows; r++)
            for (int c = 0; c < Cols; c++)
            {
                double? pix = this[r, c];
                if (pix > max)
                    max = pix.Value;
                if (pix < min)
                    min = pix.Value;
            }
        return (min, max);
    }

    /// <summary>
    /// Returns true if this field is everywhere below or equal to <paramref name="over"/>
    /// in the region specified by <paramref name="region"/>.
    /// The default region is the entire field.
    /// Pixels where either field has a null value are skipped.
    /// </summary>
    public bool IsBelowInRegion(Field over, Func<int, int, bool>? region)
    {
        // A null region means the whole field. over must be at least this field's size.
        if (region is null)
        {
            for (int row = 0; row < Rows; row++)
                for (int col = 0; col < Cols; col++)
                {
                    double thisVal = Elevations[row, col];
                    double thatVal = over.Elevations[row, col];

                    // Both fields are tested against this field's NullValue.
                    if (thisVal != NullValue && thatVal != NullValue && thisVal > thatVal)
                        return false;
                }
        }
        else
        {
            for (int row = 0; row < Rows; row++)
                for (int col = 0; col < Cols; col++)
                {
                    double thisVal = Elevations[row, col];
                    double thatVal = over.Elevations[row, col];

                    if (thisVal != NullValue && thatVal != NullValue && region(row, col) && thisVal > thatVal)
                        return false;
                }
        }
        return true;
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    void notifyPropertyChanged([CallerMemberName] string? propertyName = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
