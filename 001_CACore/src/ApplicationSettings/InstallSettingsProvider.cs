/*
 * Swaps the default provider of an ApplicationSettingsBase instance for a custom SettingsProvider.
 * SetProvider first checks the provider's name. It then writes a one-entry provider collection
 * into the settings object's non-public _providers field through SetProviders. Finally it repoints
 * each property that still uses a LocalFileSettingsProvider at the new one. The field write must
 * succeed before any property is changed, so a failure throws and leaves the properties untouched.
 */
using System;
using System.Configuration;
using System.Reflection;

namespace CA.Core.ApplicationSettings
{
    /// <summary>
    /// Class created to work around the limitations in the system.configuration.applicationsettingsbase class in the dotnet framework.
    /// The framework requires one default settings provider class to be defined that in turn is used by all settings that have no setting provider defined.
    /// Also the framework has no ability to change the provider after the fact in normal cuircumstances.
    /// Overriding the default provider to a new provider makes it possible for the user to use the .settings file to update other types of files than the application config file using a new custom class.
    ///  for example to do special encryption etc.
    /// The next few lines reset the provider using reflection to override the code that prevents setting the provider.
    /// Code snippet for the settings file to have this new file load the settings, the class added to the listed in the fil that controls everything called applicationsettings.designer.cs is shown below:
    /// <code>
    /// [global::System.Configuration.SettingsSerializeAs(global::System.Configuration.SettingsSerializeAs.String)]
    ///    [global::System.Configuration.ApplicationScopedSettingAttribute()]
    ///    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    ///    [global::System.Configuration.DefaultSettingValueAttribute("{\"x\":0,\"y\":10}")]
    ///    [global::System.Configuration.SettingsProviderAttribute(typeof(JsonSettingsStorage.JsonSettingsProviderBase))]
    ///    public global::System.Drawing.Point Client_MyPoint {
    ///        get {
    ///            return ((global::System.Drawing.Point)(this["Client_MyPoint"]));
    ///        }
    ///    }
    /// </code>
    /// </summary>
    public static class InstallSettingsProvider
    {
        /// <summary>
        /// Sets the provider for a ApplicationSettingsBase.
        /// </summary>
        /// <param name="settings">The ApplicationSettingsBase.</param>
        /// <param name="newSettingsProvider">The new settingsprovider.</param>
        /// <exception cref="InvalidOperationException">
        /// Thrown when the new provider is named differently then :"LocalFileSettingsProvider".
        /// or
        /// When it is impossible to set the provider.
        /// </exception>
        public static void SetProvider(ApplicationSettingsBase settings, SettingsProvider newSettingsProvider)
        {
            // Verify that the new provider is named properly.
            if (!string.Equals("LocalFileSettingsProvider", newSettingsProvider.Name, StringComparison.CurrentCulture))
            {
                // The comparison is case-sensitive, so a provider named
                // "localfilesettingsprovider" is rejected. The check runs before anything on the
                // settings object changes.
                throw new InvalidOperationException("The default settings provider  has to be named LocalFileSettingsProvider.");
            }

            // Create a new providercollection containing the new provider.
            SettingsProviderCollection providerCollection = new SettingsProviderCollection();
            // The collection holds only the new provider, so after the swap the settings object no
            // longer holds any provider it had before.
            providerCollection.Add(newSettingsProvider);

            // Override the current collection of providers for the application settings class with the new collection.
            if (SetProviders(settings, providerCollection) == false)
            {
                // SetProviders returns false for null settings, for a missing type or field, and
                // for the reflection errors it catches; in each case no property has been
                // repointed yet.
                throw new InvalidOperationException("Unable to set a new default provider");
            }

            // Loop over all the settings and fix the ones that have the localfilesettingsprovider as their provider to use the default, which we now have overridden using the new provider.
            // This is necessary since the settings define the provider to use otherwise.
            foreach (SettingsProperty property in settings.Properties)
            {
                // The type test also matches subclasses of LocalFileSettingsProvider; properties
                // bound to any other provider type keep it.
                if (property.Provider is LocalFileSettingsProvider)
                {
                    property.Provider = newSettingsProvider;
                }
            }
        }

        /// <summary>
        /// Sets the providers for the dotnet settingsbase class using reflection.
        /// This is necessary since the framework does not provide any way to change the default settings provider and nor any default constructor working for this class.
        /// This forced the instanciation to be using the reflection framework since the only way to instanciate the class.
        /// </summary>
        /// <param name="settings">The settings.</param>
        /// <param name="providerCollection">The providerCollection must be of the type SettingsProviderCollection",</param>
        /// <returns>True if the providers could be set by reflection.</returns>
        private static bool SetProviders(object settings, object providerCollection)
        {
            // A null settings object yields false, which SetProvider turns into an
            // InvalidOperationException.
            if (settings != null)
            {
                try
                {
                    // The code makes use of the fact that the ApplicationSettingsBase class has the internal _providers field we currently need to override to be able to set the provider.
                    // We cannot use the Providers property since the .net framework prevents this.
                    Assembly assembly = Assembly.GetAssembly(typeof(ApplicationSettingsBase));
                    if (assembly != null)
                    {
                        // Resolves the type by its full name in the assembly that defines
                        // ApplicationSettingsBase; a null result ends in false rather than an
                        // exception.
                        Type applicationSettingBaseType = assembly.GetType("System.Configuration.ApplicationSettingsBase");
                        if (applicationSettingBaseType != null)
                        {
                            // use reflection to find the field.
                            FieldInfo fieldInfo = applicationSettingBaseType.GetField("_providers", BindingFlags.Instance | BindingFlags.NonPublic);
                            // GetField returns null when no non-public instance field with this
                            // exact name exists, which again ends in false.
                            if (fieldInfo != null)
                            {
                                // SetValue throws if the collection cannot be assigned to the
                                // field's type; that exception goes to the catch below.
                                fieldInfo.SetValue(settings, providerCollection);
                                return true;
                            }
                        }
                    }
                }
                catch (Exception exception) when (exception.IsNotFatal())
                {
                    // Exceptions that pass the IsNotFatal filter become false; any others
                    // propagate to the caller of SetProvider.
                    return false;
                }
            }

            return false;
        }
    }
}
