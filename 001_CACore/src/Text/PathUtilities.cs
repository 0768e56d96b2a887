namespace CA.Core.Text
{
    public static class PathUtilities
    {
        /// <summary>A UNC path such as "\\server\share" names a network share.</summary>
        public static bool IsNetworkSharePath(string path) =>
            path != null && path.StartsWith(@"\\", StringComparison.Ordinal);
    }
}
