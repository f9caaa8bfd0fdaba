using RallaRiaInterface.Jd.JdStructures;

namespace ImportExportLib.JDAdaptHelpers.APIModels
{
    /// <summary>
    /// A field listed in the operations-center window.
    /// </summary>
    public class MyJdField
    {
        public MyJdField(JdField jdFieldInfo)
        {
            JdFieldInfo = jdFieldInfo;
        }

        /// <summary>
        /// The field as the platform gives it (name, links, clients and farms).
        /// </summary>
        public JdField JdFieldInfo { get; }
    }
}
