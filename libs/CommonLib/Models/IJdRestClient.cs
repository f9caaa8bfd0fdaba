namespace CommonLib.Models
{
    /// <summary>
    /// The RallaRia cloud client (RallaRiaInterface.Resources), named here so that libraries below
    /// RallaRiaInterface can hold one and read resources through it.
    /// </summary>
    public interface IJdRestClient
    {
        /// <summary>
        /// The JSON of the resource at the address.
        /// </summary>
        string GetJSON(string url, bool addDeereETag = true, string accept = "application/vnd.deere.axiom.v3+json");

        /// <summary>
        /// The contents of the file at the address.
        /// </summary>
        byte[] GetFile(string url, string accept = "application/zip");
    }
}
