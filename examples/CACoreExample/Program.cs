// Runs each job of CA.Core on input made here and prints the results.
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using CA.Core;
using CA.Core.Acap.Private;
using CA.Core.ApplicationSettings;
using CA.Core.ApplicationSettings.Private;
using CA.Core.Certificates;
using CA.Core.Certificates.Private;
using CA.Core.Components;
using CA.Core.Components.Private;
using CA.Core.Environments;
using CA.Core.FeatureToggling;
using CA.Core.FileSystem;
using CA.Core.FileSystem.Private;
using CA.Core.Net;
using CA.Core.Nvr;
using CA.Core.Processes;
using CA.Core.Security.Cryptography;
using CA.Core.Telemetering;
using CA.Core.Threading.JobProcessing;
using CA.Core.WebProxy;
using ICSharpCode.SharpZipLib.Tar;
using WindowsClientApi.DeviceHandling.Devices;

// Only errors are logged, so the console shows just the printed results.
Axis.Core.Logging.Log.MinimumLevel = Axis.Core.Logging.LogLevel.Error;
// Each run gets a new temporary folder, and every file written below goes into it.
string folder = Directory.CreateTempSubdirectory("ca-core-example").FullName;

// ACAP package: a tar holding package.conf.
string package = Path.Combine(folder, "app.eap");
// Disposing the tar stream finishes the archive and closes the file, so the parser below reads a
// complete package.
using (var tar = new TarOutputStream(File.Create(package), Encoding.UTF8))
{
    // Key=value lines with quoted values. The ACAP line below prints what the parser makes of the
    // name, package and three version keys.
    byte[] conf = Encoding.ASCII.GetBytes("APPNAME=\"vmd\"\nPACKAGENAME=\"Motion\"\nAPPMAJORVERSION=\"4\"\nAPPMINORVERSION=\"2\"\nAPPMICROVERSION=\"7\"\n");
    var entry = TarEntry.CreateTarEntry("package.conf");
    // A tar header stores the entry length, so Size must be set before PutNextEntry and must match
    // the bytes written before CloseEntry.
    entry.Size = conf.Length;
    tar.PutNextEntry(entry);
    tar.Write(conf, 0, conf.Length);
    tar.CloseEntry();
}
// The parser is built from a file reader, the package.conf parser and a resource loader over this
// assembly, then given the closed package path.
var acap = new AcapFileParser(new FileReader(), new PackageConfFileParser(), new AssemblyResourceLoader(typeof(Program).Assembly)).GetApplicationFileInfo(package);
Console.WriteLine($"ACAP: {acap.AppName} '{acap.PackageName}' {acap.ApplicationVersion}");

// AES and passwords.
var aes = new AesEncryptionService();
var key = aes.GenerateEncryptionKey();
// Offset 0 and count 12 cover all of "secret frame", which is 12 ASCII bytes. Only the encrypted
// length is printed, then the decrypted text.
byte[] secret = aes.Encrypt(Encoding.ASCII.GetBytes("secret frame"), 0, 12, key);
Console.WriteLine($"AES: {secret.Length} bytes -> '{Encoding.ASCII.GetString(aes.Decrypt(secret, key))}'");
// Asks for 16 characters with symbols prohibited.
Console.WriteLine($"Password: {new PasswordGenerationService().GeneratePasswordWithSetLength(16, new PasswordOptions { Symbols = CharacterOption.Prohibit })}");

// NVR names, URIs, files, feature toggles, versions.
var nvr = new NvrDecoder();
// The name is encoded, and the encoded form is decoded again, so the text after the arrow shows
// the round trip.
Console.WriteLine($"NVR: {nvr.EncodeNvrString("S30 Recorder")} -> {nvr.DecodeNvrString(nvr.EncodeNvrString("S30 Recorder"))}");
Console.WriteLine($"URI: web={UriHelper.IsWebUri("https://cam1/axis-cgi")} host={UriHelper.GetDnsSafeHost("http://cam1:8080/")}");
var files = new FileUtilities();
// Deletes the package with at most two retry attempts, then Exists checks that the file is gone.
files.Delete(package, maxRetryAttempts: 2);
Console.WriteLine($"File deleted: {!files.Exists(package)}");
// The flag is given in command-line form, "--Name=value", for the client product. The next line
// prints the flag value that results.
DevelopmentFeaturesConfiguration.Apply(new[] { "--SingleInstance=false" }, AxisProductType.Client);
Console.WriteLine($"Development feature SingleInstance: {DevelopmentFeatures.SingleInstance}");
// Compares a three-part version with a two-part one.
Console.WriteLine($"Upgrade 5.50.1 -> 5.51: {UpgradableSettingHelperUtility.IsUpgradingToNewerVersion(new SoftwareVersion("5.50.1"), new SoftwareVersion("5.51"))}");

// Web proxy.
try
{
    // The request has no HTTP version and no line end. Only InvalidWebProxyRequestException is
    // caught, and its ErrorCode gives the reason; if validation passes, nothing is printed.
    new WebProxyRequestValidationService().ValidateRequest(Encoding.ASCII.GetBytes("GET /very/long"));
}
catch (InvalidWebProxyRequestException e)
{
    Console.WriteLine($"Web proxy request refused: {e.ErrorCode}");
}
// The response bytes are split on CRLF and only the first line, the status line, is printed.
Console.WriteLine(Encoding.UTF8.GetString(new WebErrorPageService().GenerateErrorResponse("404 Not Found", "Missing", "No such page")).Split("\r\n")[0]);
var message = new WebProxyMessage(Encoding.ASCII.GetBytes("GET /x HTTP/1.1\r\nHost: cam\r\n\r\n"), isRequest: true);
// With overwrite the existing Host header is replaced instead of a second one being added.
message.AddHeader("Host", "proxy", overwrite: true);
// Index 1 of the '\n' split is the line after the request line, the Host header; Trim removes the
// '\r' left at its end.
Console.WriteLine($"Web proxy message: {Encoding.ASCII.GetString(message.GetByteArray()).Split('\n')[1].Trim()}");

// Jobs.
var processor = new JobProcessor(1, ThreadPriority.Normal, "example", true);
using var jobDone = new ManualResetEventSlim();
processor.Start();
processor.Enqueue(() => jobDone.Set());
// Wait returns false if the job has not run within 10 seconds, and the result is printed as is.
Console.WriteLine($"Job ran: {jobDone.Wait(TimeSpan.FromSeconds(10))}");
// Stop wakes the idle worker and joins it before the program goes on.
processor.Stop();

// Certificates: a CA and a server certificate, written as PEM chain and key, read back.
X509Certificate2 Create(string subject, X509Certificate2 issuer)
{
    // The key pair is disposed when Create returns, after CopyWithPrivateKey has been given it.
    using var rsa = RSA.Create(2048);
    var request = new CertificateRequest(subject, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    // Marks the certificate as a CA only when it has no issuer, with no path length limit, as a
    // critical extension.
    request.CertificateExtensions.Add(new X509BasicConstraintsExtension(issuer == null, false, 0, true));
    // Starting a day back makes the certificate valid at once, even if clocks differ a little.
    var start = DateTimeOffset.UtcNow.AddDays(-1);
    if (issuer == null)
    {
        // The self-signed CA is valid for two years, and each server certificate it signs for one
        // year within that span.
        return request.CreateSelfSigned(start, start.AddYears(2));
    }
    // Create with an issuer gives a certificate without a private key and with the fixed serial
    // number {7, 7}; CopyWithPrivateKey returns a copy that holds the key, and the keyless one is
    // disposed.
    using var signed = request.Create(issuer, start, start.AddYears(1), new byte[] { 7, 7 });
    return signed.CopyWithPrivateKey(rsa);
}

// The proxy answers these four location properties with the temporary folder and folders below it;
// any other member gets its default.
var locations = Settings<ILocations>.Create(("UnversionedServerApplicationPath", folder), ("ComponentDataPath", Path.Combine(folder, "data")),
    ("ComponentInstallationPath", Path.Combine(folder, "components")), ("ServerInstallationPath", folder));
var certificateLocations = new CertificateLocations(locations);
// The certificate folder is created before anything is written into it.
Directory.CreateDirectory(certificateLocations.CertificateFolder);
var ca = Create("CN=Example CA", null);
var server = Create("CN=example-server", ca);
var certificateFiles = new ServerCertificateFileSystemService(new FileSystemService(), certificateLocations, new CertificateFileWriter());
// Writes the CA as chain and the server certificate with its key. GetPublicServerCertificates then
// reads them back, and the leaf is compared and the intermediates counted.
certificateFiles.WriteCertificateAndKeyToFile(new CertificateChain(new[] { ca }, server));
var chain = certificateFiles.GetPublicServerCertificates();
Console.WriteLine($"Certificate chain read back: same leaf {CertificateCompareService.AreEqual(server, chain.LeafCertificate)}, {chain.IntermediateCertificates.Count} intermediate");
new CertificateFileWriter().WritePfxWithPrivateKey(server, Path.Combine(folder, "server.pfx"));
// The PFX bytes are read from disk and handed over as a client-server certificate; the resulting
// status is printed.
var uploaded = new CreateCertificateService().CreateCertificate(new CertificateToBeInstalled("server.pfx", File.ReadAllBytes(Path.Combine(folder, "server.pfx")), WindowsClientApi.DeviceHandling.Certificates.CertificateTypeDto.ClientServer));
Console.WriteLine($"Uploaded certificate: {uploaded.Status}");
// A single byte is not a certificate, so CreateCertificateOrNull is expected to give null and
// print True.
Console.WriteLine($"PEM first line: {server.ToPemCertificate("\n").Split('\n')[0]}; bad bytes give null: {CertificateTools.CreateCertificateOrNull(() => new byte[] { 1 }, out _) == null}");
// The id is made from the SHA-256 hash of the certificate's DER bytes, written as hex.
Console.WriteLine($"Server certificate id: {ServerCertificateIdConverter.ToServerCertificateId(Convert.ToHexString(SHA256.HashData(server.RawData)))}");
Console.WriteLine($"Camera 5.60 supports certificates {CertificateFirmwareValidator.SupportsNewApi("5.60", ProductType.Camera)}, HTTPS {CertificateFirmwareValidator.SupportsHttps("5.60", ProductType.Camera)}");

// Component command: runs "cmd /C"; on Linux the stand-in in stubs/Shell serves it.
if (!OperatingSystem.IsWindows())
{
    // Walks up from the program folder to the first folder that contains stubs/Shell. If no parent
    // has one, Parent becomes null and the loop throws.
    var directory = new DirectoryInfo(AppContext.BaseDirectory);
    while (!Directory.Exists(Path.Combine(directory.FullName, "stubs", "Shell")))
    {
        directory = directory.Parent;
    }
    // Putting that folder first on PATH makes the process lookup find the shell program there
    // before any other.
    Environment.SetEnvironmentVariable("PATH", Path.Combine(directory.FullName, "stubs", "Shell") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
}
var environment = Settings<IDeploymentEnvironmentProvider>.Create(("GetDeploymentEnvironment", DeploymentEnvironment.Development));
var adminSettings = Settings<IServerAdminSettings>.Create(("GetPortNumberBase", 50000));
var defaultValues = Settings<IServerDefaultValues>.Create(("DefaultDatabaseBackupDir", Path.Combine(folder, "backup")));
// Init is called before the two Register calls that give SettingsService the admin settings and
// default values.
SettingsService.Init();
SettingsService.Register(adminSettings);
SettingsService.Register(defaultValues);
var ports = new IncomingPortsSettings();
Console.WriteLine($"Ports: {string.Join(", ", ports.GetPorts())}");
var environmentVariables = new ComponentEnvironmentVariableService(environment, new SharedComponentPaths(locations), certificateLocations,
    ports, adminSettings, defaultValues, Settings<IProductInformation>.Create(("ProductVersion", "6.1")), locations);
var executor = new ComponentCommandExecutor(new ProcessService(), new ComponentCommandExecutorDefaultSettings(), environmentVariables,
    new ComponentCommandExecutorTelemetryService(environment));
var context = new ComponentContext("example.component", "Example", new Version(1, 0));
// The command echoes two environment variable references into version.txt, in the temporary
// folder. The file's text, printed below, shows the values they were given.
await executor.ExecuteCommandAsync(new ComponentCommand(CommandType.Install, "echo", "$ACS_PRODUCT_VERSION $ACS_PORT_NUMBER_BASE > version.txt", folder), context, CancellationToken.None);
// ExpandString gets the %NAME% form of a variable rather than the $NAME form used in the command.
Console.WriteLine($"Expanded: {environmentVariables.ExpandString("%ACS_COMPONENT_INSTALLATION_PATH%", context)}");
Console.WriteLine($"Component command wrote: {File.ReadAllText(Path.Combine(folder, "version.txt")).Trim()}");
// Takes every telemetry record queued so far and empties the queue. The Dictionary indexer throws
// KeyNotFoundException for a record without ExitCode.
foreach (var record in Telemetry.TakePendingRecords())
{
    Console.WriteLine($"Telemetry: {record.Category} {record.Name} exit code {record.Properties[TelemetryProperty.ExitCode]}");
}

/// <summary>Settings a host would hand in: each member returns the value given by its name.</summary>
public class Settings<T> : DispatchProxy
{
    /// <summary>
    /// Empty until Create replaces it, so a proxy made by any other path answers every member with
    /// a default.
    /// </summary>
    private Dictionary<string, object> values = new();

    /// <summary>
    /// DispatchProxy.Create returns an object that implements T and is a Settings&lt;T&gt;, so the
    /// cast through object reaches the field. A duplicate name makes ToDictionary throw
    /// ArgumentException.
    /// </summary>
    public static T Create(params (string Name, object Value)[] values)
    {
        T proxy = Create<T, Settings<T>>();
        ((Settings<T>)(object)proxy).values = values.ToDictionary(v => v.Name, v => v.Value);
        return proxy;
    }

    /// <summary>
    /// A property getter arrives as "get_Name", so removing "get_" gives a property the same key as
    /// its name; Replace removes every occurrence, not only a prefix. Arguments are ignored. A
    /// missing name gives a new value-type default, e.g. 0 for an int, and null for reference types
    /// and void.
    /// </summary>
    protected override object Invoke(MethodInfo method, object[] args) =>
        values.TryGetValue(method.Name.Replace("get_", string.Empty, StringComparison.Ordinal), out var value) ? value
        : method.ReturnType.IsValueType && method.ReturnType != typeof(void) ? Activator.CreateInstance(method.ReturnType) : null;
}
