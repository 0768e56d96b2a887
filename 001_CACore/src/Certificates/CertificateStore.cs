/*
 * Installs, looks up and removes certificates in the LocalMachine Windows stores through an
 * injected factory that returns an IX509StoreWrapper for a store name and location. Every method
 * opens its own store and disposes it before returning, so no store handle is shared between
 * calls. The Try methods catch non-fatal exceptions, log them and report failure as false with
 * error text; the other public methods let exceptions propagate. AddCertificates puts a chain's
 * leaf in the personal store and its intermediates in the intermediate CA store, skipping any
 * certificate whose thumbprint is already present.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Axis.Core.Logging;
using JetBrains.Annotations;

namespace CA.Core.Certificates;

internal class CertificateStore : ICertificateStore
{
    /// <summary>
    /// Called once per operation; the caller opens the returned wrapper and disposes it when the
    /// operation ends.
    /// </summary>
    private readonly Func<StoreName, StoreLocation, IX509StoreWrapper> certificateStoreProvider;
    private readonly string subjectDistinguishedName;

    public CertificateStore(Func<StoreName, StoreLocation, IX509StoreWrapper> certificateStoreProvider)
    {
        this.certificateStoreProvider = certificateStoreProvider;
        // TryRemoveCertificateAuthorities removes only root-store certificates whose subject
        // matches this name.
        subjectDistinguishedName = CertificateAuthorityConstants.SubjectName;
    }

    public bool TryAddCertificateAuthority(X509Certificate2 certificate, out string errorDetails)
    {
        // Stays empty on success; on failure it holds the full exception text.
        errorDetails = string.Empty;
        // Declared outside the try so finally can dispose it even when Open or Add throws; it
        // stays null if the factory itself throws.
        IX509StoreWrapper store = null;

        try
        {
            // Writing to the LocalMachine trusted root store needs administrator rights, so this
            // is a common place for the failure path to be taken.
            store = certificateStoreProvider(StoreName.Root, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            store.Add(certificate);

            Log.Debug(
                $"Installed certificate authority {certificate.SubjectName.Name} in the " +
                $"Windows Trusted Root Certification Authorities store.");

            return true;
        }
        catch (Exception e) when (e.IsNotFatal())
        {
            Log.Warn(
                $"Failed to install certificate authority {certificate.SubjectName.Name} in the " +
                $"Windows Trusted Root Certification Authorities store. {e}");

            errorDetails = e.ToString();
            return false;
        }
        finally
        {
            store?.Dispose();
        }
    }

    public bool TryRemoveCertificateAuthorities(out string errorDetails)
    {
        errorDetails = string.Empty;
        IX509StoreWrapper store = null;

        try
        {
            store = certificateStoreProvider(StoreName.Root, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);

            // With validOnly false, expired or otherwise invalid certificates with this subject
            // are matched and removed too.
            var storedCertificates = store.Certificates.Find(
                X509FindType.FindBySubjectDistinguishedName,
                subjectDistinguishedName,
                false);

            // An empty match still gets here, and the method returns true after logging a count of
            // zero.
            store.RemoveRange(storedCertificates);

            Log.Debug($"Removed {storedCertificates.Count} certificate authorities with the name {subjectDistinguishedName} " +
                      $"from the Windows Trusted Root Certification Authorities store.");

            return true;
        }
        catch (Exception e) when (e.IsNotFatal())
        {
            Log.Warn(
                $"Failed to remove certificate authorities with name {subjectDistinguishedName} " +
                $"from the Windows Trusted Root Certification Authorities store. {e}");

            errorDetails = e.ToString();
            return false;
        }
        finally
        {
            store?.Dispose();
        }
    }

    /// <summary>
    /// Finds the trusted root certificate for the certificate with the supplied thumbprint by looking it up in
    /// the local machine personal store and building its certificate chain.
    /// </summary>
    /// <param name="certificateThumbprint">Thumbprint of the certificate to find the root for.</param>
    /// <returns>The trusted root certificate for the certificate or null if trust cannot be established.</returns>
    public X509Certificate2 FindTrustedRootForCertificate(string certificateThumbprint)
    {
        IX509StoreWrapper store = null;
        X509Certificate2 matchingCertInWindowsStore = null;
        X509Chain chain = null;

        try
        {
            store = certificateStoreProvider(
                StoreName.My,
                StoreLocation.LocalMachine);

            store.Open(OpenFlags.ReadOnly);

            // validOnly false lets an expired certificate be found too; when several share the
            // thumbprint, only the first is used.
            matchingCertInWindowsStore = store.Certificates.Find(
                X509FindType.FindByThumbprint,
                certificateThumbprint,
                false).OfType<X509Certificate2>().FirstOrDefault();

            if (matchingCertInWindowsStore == null)
            {
                Log.Warn($"Certificate not found in the store. Thumbprint: '{certificateThumbprint}'");
                return null;
            }
            
            // Find the trusted root that has signed the certificate.
            chain = new X509Chain();

            // Revocation mode doesn't matter for this. We just need the chain to connect
            // the certificate to a root certificate.
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;

            // Build returns false when the chain cannot be validated, for example with an
            // untrusted root or an expired element; revocation is not checked. The method then
            // returns null.
            bool chainBuiltSuccessfully = chain.Build(matchingCertInWindowsStore);

            if (!chainBuiltSuccessfully)
            {
                return null;
            }

            // The root certificate is always the last element in the chain
            return chain.ChainElements[chain.ChainElements.Count - 1].Certificate;
        }
        finally
        {
            // The looked-up certificate is only needed to build the chain, so it is released on
            // every path, including the early null return.
            matchingCertInWindowsStore?.Dispose();
            chain?.Dispose();
            store?.Dispose();
        }
    }

    public bool TryRemoveCertificate(StoreName storeName, X509Certificate2 certificate)
    {
        IX509StoreWrapper store = null;

        try
        {
            // The caller chooses the store name; the location is always LocalMachine.
            store = certificateStoreProvider(storeName, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            store.Remove(certificate);

            return true;
        }
        catch (Exception e) when (e.IsNotFatal())
        {
            Log.Warn($"Failed to remove certificate {certificate.Thumbprint}: {e}");
            return false;
        }
        finally
        {
            store?.Dispose();
        }
    }
    
    public X509Certificate2 GetPublicCertificateByThumbprintOrDefault(StoreName storeName, string thumbprint)
    {
        using IX509StoreWrapper store = certificateStoreProvider(storeName, StoreLocation.LocalMachine);
        store.Open(OpenFlags.ReadOnly);

        // This is an ordinal, case-sensitive comparison, so the caller must pass the thumbprint in
        // the same uppercase hex form that X509Certificate2.Thumbprint produces.
        var storeMatch = store.Certificates
            .OfType<X509Certificate2>()
            .FirstOrDefault(storedCertificate => storedCertificate.Thumbprint == thumbprint);

        if (storeMatch == null)
        {
            return null;
        }

        // Exporting as Cert keeps only the public certificate, so the returned copy carries no
        // private key even when the stored one has it.
        return new X509Certificate2(storeMatch.Export(X509ContentType.Cert));
    }
    
    public X509Certificate2 GetCertificateBySubjectNameOrDefault(StoreName storeName, string subjectName)
    {
        using IX509StoreWrapper store = certificateStoreProvider(storeName, StoreLocation.LocalMachine);
        store.Open(OpenFlags.ReadOnly);

        // Compares the whole subject distinguished name string exactly, for example "CN=host,
        // O=Org", and not just the common name.
        return store.Certificates
            .OfType<X509Certificate2>()
            .FirstOrDefault(storedCertificate => storedCertificate.SubjectName.Name == subjectName);
    }

    public void AddCertificates(CertificateChain certificateChain)
    {
        certificateChain.LogCertificateChain("Adding certificate to the certificate store");

        // Only the leaf and the intermediates are installed here, the leaf first.
        AddLeafCertificate(certificateChain.LeafCertificate);
        AddIntermediateCertificates(certificateChain.IntermediateCertificates);
    }

    public void RemoveCertificates(StoreName storeName, IReadOnlyList<string> thumbprints)
    {
        Log.Info($"Removing {thumbprints.Count} certificates from store {storeName}");

        using IX509StoreWrapper store = certificateStoreProvider.Invoke(storeName, StoreLocation.LocalMachine);
        // Opened for writing because every matching instance is removed below.
        store.Open(OpenFlags.ReadWrite);

        // If there are duplicates, remove all matching instances.
        var matchingCertificates = store.Certificates
            .OfType<X509Certificate2>()
            .Where(storedCertificate => thumbprints.Contains(storedCertificate.Thumbprint))
            .ToList();

        // ToList has already materialised the matches, so no Remove call interleaves with the
        // store query; the thumbprint match is case-sensitive.
        foreach (var certificate in matchingCertificates)
        {
            store.Remove(certificate);
            Log.Info($"Removed certificate with thumbprint {certificate.Thumbprint} " +
                     $"and subject name {certificate.SubjectName} from the certificate store");
        }

        Log.Info($"Removed {matchingCertificates.Count} certificates from the certificate store");
    }

    private void AddIntermediateCertificates(IReadOnlyList<X509Certificate2> intermediateCaCertificates)
    {
        // An empty list returns before the intermediate store is opened at all.
        if (intermediateCaCertificates.Count == 0)
        {
            return;
        }
        using IX509StoreWrapper store = certificateStoreProvider(
                 StoreName.CertificateAuthority,
                 StoreLocation.LocalMachine);

        store.Open(OpenFlags.ReadWrite);

        foreach (var intermediateCertificate in intermediateCaCertificates)
        {
            // Only thumbprints not yet in the store are added, so installing the same chain again
            // adds nothing.
            if (GetCertificateFromStoreOrDefault(intermediateCertificate, store) == null)
            {
                store.Add(intermediateCertificate);
                Log.Info($"Added intermediate certificate {intermediateCertificate.Thumbprint} to the certificate " +
                         $"store");
            }
        }
    }

    private void AddLeafCertificate(X509Certificate2 certificate)
    {
        using IX509StoreWrapper store = certificateStoreProvider(StoreName.My, StoreLocation.LocalMachine);
        store.Open(OpenFlags.ReadWrite);

        // Skips the add when a certificate with the same thumbprint is already in the personal
        // store.
        if (GetCertificateFromStoreOrDefault(certificate, store) == null)
        {
            store.Add(certificate);
            Log.Info($"Added leaf certificate {certificate.Thumbprint} to the certificate " +
                     $"store");
        }
    }

    /// <summary>
    /// Scans the open store's certificates one by one for an equal thumbprint and returns null when
    /// none matches.
    /// </summary>
    [CanBeNull]
    private static X509Certificate2 GetCertificateFromStoreOrDefault(X509Certificate2 certificate,
        IX509StoreWrapper store)
    {
        return store.Certificates.OfType<X509Certificate2>()
            .FirstOrDefault(storedCertificate => certificate.Thumbprint == storedCertificate.Thumbprint);
    }
}
