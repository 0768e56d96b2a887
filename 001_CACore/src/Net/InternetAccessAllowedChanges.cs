/*
 * Immutable message carrying one flag: whether internet access is enabled.
 */
namespace CA.Core.Net
{
    public class InternetAccessAllowedChanges
    {
        public InternetAccessAllowedChanges(bool isEnabled)
        {
            IsEnabled = isEnabled;
        }

        public bool IsEnabled { get; }
    }
}
