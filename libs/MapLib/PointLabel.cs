using CommonLib.HelperCode;

namespace MapLib
{
    /// <summary>
    /// A labelled marker point, in UTM.
    /// </summary>
    public class PointLabel
    {
        public XYZPoint Position { get; set; }
    }
}
