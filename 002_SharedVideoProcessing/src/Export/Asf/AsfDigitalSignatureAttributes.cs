namespace Shared.VideoProcessing.Export.Asf;

/// <summary>
/// Asks for the exported file to be digitally signed; the password, when given, protects the
/// signature.
/// </summary>
public class AsfDigitalSignatureAttributes
{
    public string Password { get; set; }
}
