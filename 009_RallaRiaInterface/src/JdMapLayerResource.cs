namespace RallaRiaInterface
{
    /// <summary>
    /// The file of a map layer: its MIME type, metadata and contents in Base64.
    /// </summary>
    public class JdMapLayerResource
    {
        public string mimeType { get; set; }

        public object metadata { get; set; }

        public string rawDataBase64 { get; set; }
    }
}
