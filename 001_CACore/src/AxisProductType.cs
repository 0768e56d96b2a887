/*
 * Kinds of product executable; Description attributes give display text for Setup and
 * ServiceControl only.
 */
namespace CA.Core
{
    using System.ComponentModel;

    public enum AxisProductType
    {
        Unknown = 0,

        Server,

        Client,

        [Description("Installer")]
        Setup,

        [Description("Service Control")]
        ServiceControl,

        ServiceControlConsole
    }
}
