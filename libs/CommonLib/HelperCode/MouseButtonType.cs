using System;

namespace CommonLib.HelperCode
{
    /// <summary>
    /// The mouse buttons held down. LeftButton and RightButton are other names of Left and Right.
    /// </summary>
    [Flags]
    public enum MouseButtonType
    {
        None = 0,
        Left = 1,
        Right = 2,
        Middle = 4,
        LeftButton = Left,
        RightButton = Right,
    }
}
