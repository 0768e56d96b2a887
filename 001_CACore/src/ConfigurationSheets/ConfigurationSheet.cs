/*
 * The document a system report is generated from.
 */
using System.Xml.Linq;

namespace CA.Core.ConfigurationSheets
{
    public class ConfigurationSheet
    {
        public XDocument Document { get; set; } = new();
    }
}
