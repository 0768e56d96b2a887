/*
 * Holds the connection settings for one video source on a camera: address, HTTP and HTTPS ports,
 * credentials, firmware generation, interface ID, scheme, an optional certificate validation
 * callback and an optional proxy. The filter-thread creator and the M-JPEG URL builder read these
 * to choose scheme and port, to authenticate and to pick firmware-specific request parameters.
 */
namespace Shared.VideoProcessing.VapixMediaStreaming {
    using System.Net.Security;

    public class AxisCamera {
        /// <summary>
        /// Delegates to the full constructor with a null certificate validation callback, so
        /// callers that don't need custom certificate checks can omit it.
        /// </summary>
        public AxisCamera(
            string address,
            int videoSource,
            int httpPort,
            int httpsPort,
            int? firmwareGeneration,
            string userName,
            string password,
            string interfaceId,
            SchemaMode schemaMode,
            string proxyAddress = null)
            : this(
                address,
                videoSource,
                httpPort,
                httpsPort,
                firmwareGeneration,
                userName,
                password,
                interfaceId,
                schemaMode,
                remoteCertificateValidationCallback: null,
                proxyAddress) {
        }

        public AxisCamera(
            string address,
            int videoSource,
            int httpPort,
            int httpsPort,
            int? firmwareGeneration,
            string userName,
            string password,
            string interfaceId,
            SchemaMode schema,
            RemoteCertificateValidationCallback remoteCertificateValidationCallback,
            string proxyAddress = null) {
            this.Address = address;
            this.VideoSource = videoSource;
            this.HttpPort = httpPort;
            this.HttpsPort = httpsPort;
            this.FirmwareGeneration = firmwareGeneration;
            this.UserName = userName;
            this.Password = password;
            this.InterfaceId = interfaceId;
            this.Schema = schema;
            this.RemoteCertificateValidationCallback = remoteCertificateValidationCallback;
            this.ProxyAddress = proxyAddress;
        }

        public string Address { get; set; }

        public int HttpPort { get; set; }

        public int HttpsPort { get; set; }

        public int VideoSource { get; set; }

        public string UserName { get; set; }

        public string Password { get; set; }

        public string InterfaceId { get; set; }

        public int? FirmwareGeneration { get; set; }

        public SchemaMode Schema { get; set; }

        /// <summary>
        /// May be null when built through the shorter constructor. It is handed unchanged to both
        /// the RTSP HTTP connection and the M-JPEG connector.
        /// </summary>
        public RemoteCertificateValidationCallback RemoteCertificateValidationCallback { get; set; }

        public string ProxyAddress { get; set; }

        /// <summary>
        /// Only SchemaMode.Https yields "https"; every other value maps to "http".
        /// </summary>
        public string GetSchemaValue() {
            return this.Schema == SchemaMode.Https ? "https" : "http";
        }
    }
}
