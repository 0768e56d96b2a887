/*
 * Encodes a product name to a string and decodes it back.
 */
namespace CA.Core.Nvr
{
    public interface INvrDecoder
    {
        string EncodeNvrString(string productName);

        string DecodeNvrString(string encodedProductName);
    }
}
