/*
 * Checks NvrDecoder's encode and decode round trip. It also checks how NvrDetectionService fills
 * model, serial, name and vendor from numbered OEM strings or from device information.
 */
using CA.Core.Nvr;
using CA.Core.Nvr.Private;
using Tests.Helpers;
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

    [Fact]
    public void AxisOemStringsGiveTheNvrModelAndOtherVendorsFallBackToWmi()
    {
        // Device information is always Other Vendor, SN-42 and Server 1; only the OEM strings
        // vary.
        NvrDetectionService Detection(params string[] oemStrings) => new(
            Fake<IModelAccess>.Create(("ReadOemString", new OemStringsContainer(oemStrings))),
            Fake<IDeviceAccess>.Create(("ReadDeviceInformation", new ComputerSystemProductInfo("Other Vendor", "SN-42", "Server 1"))),
            new NvrDecoder());

        var axis = Detection("8[Axis Communications]", "9[Recorder]", "12[" + new NvrDecoder().EncodeNvrString("S3008") + "]");
        var other = Detection("8[Other Vendor]", "9[Box]");

        // For Axis, the vendor comes from entry 8, the name from 9 and the model is decoded from
        // 12. The serial still comes from device information.
        Assert.Equal((true, "S3008", "SN-42", "Recorder", "Axis Communications"), (axis.IsAxisNvr, axis.Model, axis.Serial, axis.Name, axis.Vendor));
        // For another vendor the model is empty, and name and vendor come from device information,
        // so the OEM name Box is ignored.
        Assert.Equal((false, "", "SN-42", "Server 1", "Other Vendor"), (other.IsAxisNvr, other.Model, other.Serial, other.Name, other.Vendor));
    }
}
