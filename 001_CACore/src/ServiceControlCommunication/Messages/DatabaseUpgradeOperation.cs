/*
 * The kinds of table and row change that a database upgrade can carry out.
 */
namespace CA.Core.ServiceControlCommunication.Messages
{
    public enum DatabaseUpgradeOperation
    {
        CreateTable,
        DropTable,
        AlterTable,
        Insert,
        Delete,
        Update
    }
}
