using System.Windows.Input;

namespace CommonLib.HelperCode
{
    /// <summary>
    /// The state of the mouse buttons now.
    /// </summary>
    public static class MouseHelpers
    {
        public static MouseButtonType PressedMouseButtons
        {
            get
            {
                var buttons = MouseButtonType.None;
                if (Mouse.LeftButton == MouseButtonState.Pressed) buttons |= MouseButtonType.Left;
                if (Mouse.RightButton == MouseButtonState.Pressed) buttons |= MouseButtonType.Right;
                if (Mouse.MiddleButton == MouseButtonState.Pressed) buttons |= MouseButtonType.Middle;
                return buttons;
            }
        }

        /// <summary>True when the left button is down and no other is.</summary>
        public static bool IsOnlyLeftPressed => PressedMouseButtons == MouseButtonType.Left;
    }
}
