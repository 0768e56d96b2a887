// Stand-in for the vendor COM library AXISFILEWRITERLib (not served by any registry), which writes
// ASF files through the Windows Media Format runtime. An ASF container is not rebuilt: the file is
// this stand-in's own text layout, one line per entry: "Attribute <name> <value>", "MediaType
// <base64>", "Sample <stream> <time in 100 ns> <flags> <base64>", and at the end "Signature <HMAC
// SHA-256 of the lines before, keyed by the password>" when a signature is asked for.
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace AXISFILEWRITERLib
{
    public interface IAxisAttributeStore
    {
        /// <summary>Sets a file attribute: a string, number, bool or byte array.</summary>
        void Set(string name, object value);
    }

    public interface AxisFileWriter
    {
        bool AddSignature { get; set; }

        string SignaturePassword { get; set; }

        IAxisAttributeStore AttributeStore { get; }

        bool CheckRecordingCapability();

        void BeginRecord(string filePath, byte[] mediaTypeData);

        void WriteStreamSample(ushort streamNumber, ulong sampleTime, uint flags, byte[] data);

        void EndRecording();
    }

    public class AxisFileWriterClass : AxisFileWriter, IAxisAttributeStore
    {
        private readonly StringBuilder content = new();
        private string path;

        public bool AddSignature { get; set; }

        public string SignaturePassword { get; set; } = string.Empty;

        public IAxisAttributeStore AttributeStore => this;

        /// <summary>The stand-in needs no runtime, so it can always record.</summary>
        public bool CheckRecordingCapability() => true;

        public void Set(string name, object value) =>
            content.Append(CultureInfo.InvariantCulture, $"Attribute {name} {(value is byte[] bytes ? Convert.ToBase64String(bytes) : Convert.ToString(value, CultureInfo.InvariantCulture))}\n");

        public void BeginRecord(string filePath, byte[] mediaTypeData)
        {
            try
            {
                File.WriteAllText(filePath, string.Empty);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                throw new COMException(e.Message, e);
            }
            path = filePath;
            content.Append(CultureInfo.InvariantCulture, $"MediaType {Convert.ToBase64String(mediaTypeData)}\n");
        }

        public void WriteStreamSample(ushort streamNumber, ulong sampleTime, uint flags, byte[] data)
        {
            if (path == null)
            {
                throw new COMException("Recording has not begun.");
            }
            content.Append(CultureInfo.InvariantCulture, $"Sample {streamNumber} {sampleTime} {flags} {Convert.ToBase64String(data)}\n");
        }

        public void EndRecording()
        {
            if (path == null)
            {
                throw new COMException("Recording has not begun.");
            }
            if (AddSignature)
            {
                var signature = HMACSHA256.HashData(Encoding.UTF8.GetBytes(SignaturePassword), Encoding.UTF8.GetBytes(content.ToString()));
                content.Append(CultureInfo.InvariantCulture, $"Signature {Convert.ToHexString(signature)}\n");
            }
            File.WriteAllText(path, content.ToString());
        }
    }
}
