/*
 * Reads and writes the preferred language and reads the installed language, all as strings.
 */
namespace CA.Core.ApplicationSettings
{
    public interface ILanguageRegistryAccessor
    {
        string GetPreferredLanguage();

        string GetInstalledLanguage();

        void SetPreferredLanguage(string language);
    }
}
