/*
 * Reads one column of a WMI table. TryGet returns one value per row, and an empty list when the
 * query cannot run.
 */
using System.Management;
using Axis.Core.Logging;

namespace CA.Core.OS
{
    public class ManagementObjectQuery<T>
    {
        private readonly string table;
        private readonly string column;

        public ManagementObjectQuery(string table, string column)
        {
            this.table = table;
            this.column = column;
        }

        public IList<T> TryGet()
        {
            try
            {
                using var searcher = new ManagementObjectSearcher(new ObjectQuery($"SELECT {column} FROM {table}"));
                using var rows = searcher.Get();
                return rows.OfType<ManagementBaseObject>().Select(row => (T)row[column]).ToList();
            }
            catch (Exception e) when (e.IsNotFatal())
            {
                Log.Warn($"Could not read {column} from {table}. {e.Message}");
                return new List<T>();
            }
        }
    }
}
