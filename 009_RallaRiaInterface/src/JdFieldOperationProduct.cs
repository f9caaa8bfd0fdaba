namespace RallaRiaInterface
{
    /// <summary>
    /// The product applied in a field operation.
    /// </summary>
    public class JdFieldOperationProduct
    {
        public string name { get; set; }
    }
}
