using System.Reflection;

namespace CommonLib.HelperCode
{
    /// <summary>
    /// Product name and version of an assembly, read from its metadata.
    /// </summary>
    public static class AssemblyInfoHelper
    {
        /// <summary>
        /// The assembly's product name, or its name when it states no product.
        /// </summary>
        public static string AssemblyProductRemote(this Assembly assembly)
        {
            if (assembly == null)
                return string.Empty;
            var product = assembly.GetCustomAttribute<AssemblyProductAttribute>()?.Product;
            return string.IsNullOrWhiteSpace(product) ? assembly.GetName().Name : product;
        }

        /// <summary>
        /// The assembly's version, e.g. "1.4.2.0".
        /// </summary>
        public static string AssemblyVersionRemote(this Assembly assembly)
        {
            return assembly?.GetName().Version?.ToString() ?? string.Empty;
        }
    }
}
