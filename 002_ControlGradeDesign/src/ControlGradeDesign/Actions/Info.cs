using System.Reflection;

namespace ControlGradeDesign.Actions
{
    /// <summary>
    /// Information about the actions assembly.
    /// </summary>
    public static class Info
    {
        /// <summary>
        /// The actions assembly.
        /// </summary>
        public static Assembly Assembly { get { return Assembly.GetExecutingAssembly(); } }

        /// <summary>
        /// The actions namespace.
        /// </summary>
        public static string Namespace { get { return "ControlGradeDesign.Actions"; } }
    }
}
