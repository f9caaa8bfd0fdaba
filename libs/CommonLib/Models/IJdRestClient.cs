namespace CommonLib.Models
{
    /// <summary>
    /// The RallaRia cloud client (RallaRiaInterface.Resources), named here so that libraries below
    /// RallaRiaInterface can hold one. Nothing calls members through it.
    /// </summary>
    public interface IJdRestClient
    {
    }
}
