namespace MapLib
{
    /// <summary>
    /// Which values a [minimum, maximum] range removes from a derived grid. The names callers use
    /// for the same mode share its value.
    /// </summary>
    public enum RangeClipMode
    {
        /// <summary>Nothing is removed.</summary>
        None = 0,
        NoClip = None,

        /// <summary>Values inside the range are removed.</summary>
        ClipInside = 1,
        Inside = ClipInside,
        ClipInternal = ClipInside,

        /// <summary>Values outside the range are removed, keeping the grid between both limits.</summary>
        ClipOutside = 2,
        Outside = ClipOutside,
        ClipExternal = ClipOutside,
        ClipToBothMinAndMaximum = ClipOutside,
    }
}
