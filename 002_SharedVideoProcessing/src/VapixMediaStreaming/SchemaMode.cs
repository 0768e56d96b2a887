namespace Shared.VideoProcessing.VapixMediaStreaming
{
    /// <summary>
    /// Define the schema, Http or Https
    /// </summary>
    public enum SchemaMode
    {
        /// <summary>
        /// Web standard for transferring web page over the internet. Vulnerable for attacks.
        /// </summary>
        Http = 0,

        /// <summary>
        /// Encrypted version of Http
        /// </summary>
        Https = 1
    }
}
