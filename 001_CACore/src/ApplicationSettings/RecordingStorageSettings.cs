/*
 * A single retention-time constant, 90. Because it is const, its value is compiled into the
 * assemblies that use it.
 */
namespace CA.Core.ApplicationSettings
{
    public static class RecordingStorageSettings
    {
        public const int RetentionTime = 90;
    }
}
