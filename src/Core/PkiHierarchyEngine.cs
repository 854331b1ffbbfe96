/*
 * Keeps a CA hierarchy on disk under a PKI directory. manifest.json records each CA slot and every
 * issued leaf, and ca/{slot}.crt and ca/{slot}.key hold each CA's certificate and
 * passphrase-encrypted key. A CA certificate is accepted only when its SHA-256 matches the
 * manifest, and the key is attached after that check. Issuance loads the manifest, signs a new
 * leaf with the slot CA and writes the leaf files. It then saves the manifest and appends an audit
 * entry, so the ledger follows the saved state.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace FenmeLia.Core;

public static class PkiHierarchyEngine
{
    public static PkiManifest LoadManifest(string pkiDir) =>
        JsonSerializer.Deserialize<PkiManifest>(File.ReadAllText(Path.Combine(pkiDir, "manifest.json")))!;

    public static void SaveManifest(string pkiDir, PkiManifest manifest) =>
        File.WriteAllText(Path.Combine(pkiDir, "manifest.json"), JsonSerializer.Serialize(manifest));

    public static X509Certificate2 LoadCaPublicCert(string pkiDir, PkiManifest manifest, CaSlotKind slot)
    {
        var cert = X509CertificateLoader.LoadCertificateFromFile(Path.Combine(pkiDir, "ca", slot + ".crt"));
        // The comparison is ordinal, so the manifest thumbprint must be stored as lowercase hex.
        return Convert.ToHexStringLower(SHA256.HashData(cert.RawData)) == manifest.CAs[slot].Sha256Thumbprint
            ? cert : throw new CryptographicException($"ca/{slot}.crt does not match the manifest.");
    }

    public static X509Certificate2 LoadCaWithKey(string pkiDir, PkiManifest manifest, CaSlotKind slot, byte[] caPassphraseBytes)
    {
        using var cert = LoadCaPublicCert(pkiDir, manifest, slot);
        using var key = ECDsa.Create();
        // The key is decrypted with the raw passphrase bytes; a wrong passphrase makes the import
        // throw before any signing happens.
        key.ImportFromEncryptedPem(File.ReadAllText(Path.Combine(pkiDir, "ca", slot + ".key")), caPassphraseBytes);
        return cert.CopyWithPrivateKey(key);
    }

    public static ChainVerificationResult VerifyCertificateChain(X509Certificate2 cert, X509Certificate2 root, X509Certificate2[] intermediates, string? requiredEkuOid)
    {
        using var chain = new X509Chain();
        // Only the given root is trusted, not the machine store, and revocation status plays no
        // part in the result.
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.CustomTrustStore.Add(root);
        chain.ChainPolicy.ExtraStore.AddRange(intermediates);
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        // When an EKU OID is given, the chain is reported invalid unless it allows that usage.
        if (!string.IsNullOrEmpty(requiredEkuOid)) chain.ChainPolicy.ApplicationPolicy.Add(new Oid(requiredEkuOid));
        var valid = chain.Build(cert);
        return new ChainVerificationResult(valid, [.. chain.ChainStatus.Select(s => s.Status.ToString())], [.. chain.ChainElements.Select(e => e.Certificate.Subject)]);
    }

    public static (X509Certificate2, IssuedCertificateRecord) IssueLeafCertificate(string pkiDir, byte[] caPassphraseBytes, LeafIssueRequest request, string outputDir)
    {
        if (string.IsNullOrWhiteSpace(request.CommonName)) throw new ArgumentException("commonName is required.");
        var manifest = LoadManifest(pkiDir);
        // Relies on LeafProfileKind and CaSlotKind sharing member names: InternalTls maps to the
        // InternalTls CA and CodeSigning to the CodeSigning CA.
        var slot = Enum.Parse<CaSlotKind>(request.Profile.ToString());
        using var issuer = LoadCaWithKey(pkiDir, manifest, slot, caPassphraseBytes);

        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var subject = new X500DistinguishedNameBuilder();
        subject.AddCommonName(request.CommonName);
        var csr = new CertificateRequest(subject.Build(), key, HashAlgorithmName.SHA256);
        // Marks the leaf as an end entity in a critical extension, with digital signature as its
        // only key usage.
        csr.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        csr.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
        // Code-signing leaves get the code-signing EKU and all others get server authentication,
        // matching what chain checks with a required EKU look for.
        csr.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid(slot == CaSlotKind.CodeSigning ? "1.3.6.1.5.5.7.3.3" : "1.3.6.1.5.5.7.3.1") }, false));
        if (request.Sans.Count > 0)
        {
            var sans = new SubjectAlternativeNameBuilder();
            foreach (var san in request.Sans)
                if (IPAddress.TryParse(san, out var ip)) sans.AddIpAddress(ip); else sans.AddDnsName(san);
            csr.CertificateExtensions.Add(sans.Build());
        }
        // The authority key identifier comes from the issuer's key identifier, without issuer name
        // and serial.
        csr.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(issuer, true, false));

        var serial = RandomNumberGenerator.GetBytes(16);
        // Clears the top bit so the DER integer is positive and sets the next bit so the first
        // byte is never zero. For example, 0xFF becomes 0x7F and 0x00 becomes 0x40, which keeps
        // the serial at 16 bytes.
        serial[0] = (byte)(serial[0] & 0x7F | 0x40);
        var now = DateTimeOffset.UtcNow;
        var cert = csr.Create(issuer, now, now.AddDays(request.ValidityDays), serial);

        Directory.CreateDirectory(outputDir);
        // Files are named by the certificate's uppercase hex serial, which is also what the record
        // stores and what revocation looks up.
        File.WriteAllText(Path.Combine(outputDir, cert.SerialNumber + ".crt"), cert.ExportCertificatePem());
        File.WriteAllText(Path.Combine(outputDir, cert.SerialNumber + ".key"), key.ExportPkcs8PrivateKeyPem());

        // NotAfter comes back as local time from the certificate, so it is converted to UTC for
        // the record.
        var record = new IssuedCertificateRecord(cert.SerialNumber, cert.Subject, request.Profile, slot, cert.NotAfter.ToUniversalTime(), Convert.ToHexStringLower(SHA256.HashData(cert.RawData)));
        manifest.IssuedCertificates.Add(record);
        SaveManifest(pkiDir, manifest);
        new WormAuditLedger(pkiDir).Append(request.Actor, "issue_leaf_certificate", $"{record.SerialNumberHex} {record.Subject}");
        return (cert, record);
    }
}
