/*
 * Carries the chosen ToolTypes value with each toolbar tool-click notification.
 */
namespace MapperToolbar
{
    using System;

    public class ToolClickEventArgs : EventArgs
    {
        public ToolClickEventArgs(ToolTypes tool)
        {
            this.Tool = tool;
        }

        public ToolTypes Tool { get; set; }
    }
}
