using CA.Core.Nvr;
using Xunit;

namespace Tests.CACore;

public class NvrTests
{
    [Fact]
    public void EncodedProductNameDecodesBack()
    {
        var decoder = new NvrDecoder();
        Assert.Equal("QUJD", decoder.EncodeNvrString("ABC"));
        Assert.Equal("S30 Recorder", decoder.DecodeNvrString(decoder.EncodeNvrString("S30 Recorder")));
    }

    [Fact]
    public void NameThatIsNotBase64IsReturnedAsIs()
    {
        Assert.Equal("Camera", new NvrDecoder().DecodeNvrString("Camera"));
    }
}
