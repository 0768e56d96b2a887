/*
 * Static registry that maps an interface type to one settings object. Init must run once before
 * any Register or Get, and Register accepts each interface type at most once. Get returns what was
 * registered for exactly that type, and Reset drops everything so Init can run again. Since the
 * key is typeof(TInterface), registering under an interface and asking for the concrete class
 * fails, and so does the reverse.
 */
using System;
using System.Collections.Generic;

namespace CA.Core.ApplicationSettings
{
    /// <summary>
    /// Stores registered ApplicationSettings.
    /// </summary>
    public static class SettingsService
    {
        /// <summary>
        /// Null means uninitialized; Register and Get throw while it is null.
        /// </summary>
        private static Dictionary<Type, object> settings;

        /// <summary>
        /// Initializes the SettingsService. Needs to be called before first use.
        /// </summary>
        public static void Init()
        {
            // Calling Init twice throws rather than clearing registrations; Reset must come first.
            if (settings != null)
            {
                throw new InvalidOperationException("SettingsService already initialized.");
            }

            settings = new Dictionary<Type, object>();
        }

        /// <summary>
        /// Resets the settings. Only for testing domains.
        /// </summary>
        public static void Reset()
        {
            settings = null;
        }

        /// <summary>
        /// Registers the specified implementation.
        /// </summary>
        /// <typeparam name="TInterface">The type of the interface.</typeparam>
        /// <param name="implementation">The implementation.</param>
        /// <exception cref="System.ArgumentNullException">implementation</exception>
        /// <exception cref="InvalidOperationException">Settings type already registered: " + typeof(T).Name</exception>
        public static void Register<TInterface>(TInterface implementation)
        {
            if (settings == null)
            {
                throw new InvalidOperationException("SettingsService not initialized before first use: " + typeof(TInterface).Name);
            }

            // Checks run in order: not initialized, then duplicate, then null. A null passed for
            // an already registered type therefore reports the duplicate.
            if (settings.ContainsKey(typeof(TInterface)))
            {
                throw new InvalidOperationException("Settings type already registered: " + typeof(TInterface).Name);
            }

            if (implementation == null)
            {
                throw new ArgumentNullException(nameof(implementation));
            }

            settings[typeof(TInterface)] = implementation;
        }

        /// <summary>
        /// Gets the specified registered settings class.
        /// </summary>
        /// <typeparam name="TInterface">The type of the Interface.</typeparam>
        /// <returns>The settings implementation for the specified interface.</returns>
        /// <exception cref="System.InvalidOperationException">
        /// Settings type not registered: " + typeof(T).Name
        /// </exception>
        public static TInterface Get<TInterface>()
        {
            if (settings == null)
            {
                throw new InvalidOperationException("SettingsService not initialized before first use: " + typeof(TInterface).Name);
            }

            if (!settings.ContainsKey(typeof(TInterface)))
            {
                throw new InvalidOperationException("Settings type not registered: " + typeof(TInterface).Name);
            }

            // The cast holds for values stored through Register<TInterface>, because the key and
            // the stored value share the same type argument.
            return (TInterface)settings[typeof(TInterface)];
        }
    }
}
