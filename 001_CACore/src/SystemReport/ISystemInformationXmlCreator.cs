/*
 * Builds a system information document from a ConfigurationSheet in the given application
 * language; Generate returns nothing, so its output is a side effect.
 */
using CA.Core.ConfigurationSheets;

namespace CA.Core.SystemReport
{
    /// <summary>
    /// Creates an xsl-document, located at the entry-point Application.LocationOfSystemInformationFile.
    /// The xsl-document is in Telvonex.WindowsClient System Settings Report Language Resources 
    /// </summary>
    public interface ISystemInformationXmlCreator
    {
        void Generate(ConfigurationSheet document, string applicationLanguage);
    }
}
