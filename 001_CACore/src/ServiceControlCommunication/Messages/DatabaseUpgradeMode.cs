/*
 * The stages and failure outcomes of a database upgrade, from Begin through Done; marked
 * Serializable so it can be part of serialized messages.
 */
using System;

namespace CA.Core.ServiceControlCommunication.Messages
{
    /// <summary>
    /// Specifies server setting: 
    ///   What to do if upgrade is needed when configuring database
    /// </summary>
    [Serializable]
    public enum DatabaseUpgradeMode
    {
        Begin,
        Done,
        BackingUp,
        Upgrading,
        Migrating,
        InitializationFailed,
        UpgradeUnsupported,
        MigrationUnsupported
    }
}
