/*
 * Checks the incoming ports derived from the main HTTP port. Also checks that
 * InstallSettingsProvider routes an ApplicationSettingsBase subclass through a given
 * SettingsProvider, whose in-memory dictionary lets the test read back what was saved.
 */
using System.Configuration;
using CA.Core.ApplicationSettings;
using CA.Core.ApplicationSettings.Private;
using Tests.Helpers;
using Xunit;

namespace Tests.CACore;

public class SettingsTests
{
    [Fact]
    public void PortsFollowTheAdminMainPortUnlessTheCommandLineGivesOne()
    {
        // Reads HostSettings.Ports first, so host settings have been touched before the port
        // object and the Register check below.
        _ = HostSettings.Ports;
        var ports = new IncomingPortsSettings();

        // With main port 50000 the list skips 50001 and 50003 and leaves out the reverse proxy
        // port.
        Assert.Equal(new[] { 50000, 50002, 50004, 50005, 50006, 50007 }, ports.GetPorts());
        ports.MainHttpPortParameterArgument = 40000;
        // Main port 40000 moves the web proxy end point to 40007, seven above it, while the
        // reverse proxy stays 443.
        Assert.Equal((40000, 40007, 443), (ports.MainHttpPort, ports.WebProxyEndPointPort, ports.ReverseProxyPort));
        Assert.Throws<InvalidOperationException>(() => SettingsService.Register(HostSettings.Admin));
    }

    [Fact]
    public void InstallSettingsReadAndSaveThroughTheGivenProvider()
    {
        var provider = new MemorySettingsProvider("LocalFileSettingsProvider");
        provider.Values["Greeting"] = "hello";
        var settings = new InstallSettings();

        InstallSettingsProvider.SetProvider(settings, provider);
        string read = settings.Greeting;
        settings.Greeting = "bye";
        settings.Save();

        Assert.Equal("hello", read);
        Assert.Equal("bye", provider.Values["Greeting"]);
        // A provider named Other is refused, so the provider's name decides whether SetProvider
        // accepts it.
        Assert.Throws<InvalidOperationException>(() => InstallSettingsProvider.SetProvider(new InstallSettings(), new MemorySettingsProvider("Other")));
    }

    private sealed class InstallSettings : ApplicationSettingsBase
    {
        [UserScopedSetting]
        [DefaultSettingValue("none")]
        public string Greeting
        {
            get => (string)this[nameof(Greeting)];
            set => this[nameof(Greeting)] = value;
        }
    }

    /// <summary>Keeps setting values in a dictionary, as a host's own settings store would.</summary>
    private sealed class MemorySettingsProvider : SettingsProvider
    {
        /// <summary>
        /// Initialize gives the provider its Name.
        /// </summary>
        public MemorySettingsProvider(string name) => Initialize(name, null);

        public Dictionary<string, object> Values { get; } = new();

        public override string ApplicationName { get; set; }

        public override SettingsPropertyValueCollection GetPropertyValues(SettingsContext context, SettingsPropertyCollection collection)
        {
            var values = new SettingsPropertyValueCollection();
            foreach (SettingsProperty property in collection)
            {
                // A key with no stored value falls back to the property's default, which is "none"
                // for Greeting.
                values.Add(new SettingsPropertyValue(property) { PropertyValue = Values.GetValueOrDefault(property.Name, property.DefaultValue) });
            }
            return values;
        }

        public override void SetPropertyValues(SettingsContext context, SettingsPropertyValueCollection collection)
        {
            foreach (SettingsPropertyValue value in collection)
            {
                // Every value in the collection is written, changed or not.
                Values[value.Name] = value.PropertyValue;
            }
        }
    }
}
