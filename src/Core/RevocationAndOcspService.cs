/*
 * Records revocations in the manifest and publishes signed CRLs per CA slot. Revoking saves the
 * updated record first and then publishes for the issuing slot. Publishing reloads the manifest,
 * so it picks up the new revocation. Each publish raises the slot's CRL number by one, writes
 * crl/{slot}.crl and logs to the audit ledger.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace FenmeLia.Core;

public static class RevocationAndOcspService
{
    public static IssuedCertificateRecord RevokeCertificate(string pkiDir, byte[] caPassphraseBytes, string serialNumberHex, X509RevocationReason reason, string actor)
    {
        var manifest = PkiHierarchyEngine.LoadManifest(pkiDir);
        // The lookup ignores case, so a lowercase serial finds the uppercase one stored at
        // issuance.
        var record = manifest.IssuedCertificates.FirstOrDefault(c => string.Equals(c.SerialNumberHex, serialNumberHex, StringComparison.OrdinalIgnoreCase))
            ?? throw new ArgumentException("Unknown certificate serial: " + serialNumberHex);
        // Revoking an already revoked serial overwrites its time and reason.
        record.RevokedAtUtc = DateTime.UtcNow;
        record.RevocationReason = reason;
        PkiHierarchyEngine.SaveManifest(pkiDir, manifest);
        new WormAuditLedger(pkiDir).Append(actor, "revoke_certificate", $"{record.SerialNumberHex} {reason}");
        // A CRL published on revocation promises its next update seven days out.
        PublishCrl(pkiDir, record.IssuerSlot, caPassphraseBytes, actor, 7);
        return record;
    }

    public static byte[] PublishCrl(string pkiDir, CaSlotKind slot, byte[] caPassphraseBytes, string actor, int nextUpdateDays)
    {
        var manifest = PkiHierarchyEngine.LoadManifest(pkiDir);
        using var ca = PkiHierarchyEngine.LoadCaWithKey(pkiDir, manifest, slot, caPassphraseBytes);
        var builder = new CertificateRevocationListBuilder();
        // Every revoked leaf of this slot is listed, not only the latest, so each CRL is complete
        // on its own.
        foreach (var revoked in manifest.IssuedCertificates.Where(c => c.Revoked && c.IssuerSlot == slot))
            builder.AddEntry(Convert.FromHexString(revoked.SerialNumberHex), revoked.RevokedAtUtc, revoked.RevocationReason);

        // Stores the incremented record back into the manifest. For example, a slot at 0 publishes
        // #1 on revoke and #2 on the next rotation, as the tests expect.
        var caRecord = manifest.CAs[slot] = manifest.CAs[slot] with { CrlNumber = manifest.CAs[slot].CrlNumber + 1 };
        var crl = builder.Build(ca, caRecord.CrlNumber, DateTimeOffset.UtcNow.AddDays(nextUpdateDays), HashAlgorithmName.SHA256);
        Directory.CreateDirectory(Path.Combine(pkiDir, "crl"));
        File.WriteAllBytes(Path.Combine(pkiDir, "crl", slot + ".crl"), crl);
        PkiHierarchyEngine.SaveManifest(pkiDir, manifest);
        new WormAuditLedger(pkiDir).Append(actor, "publish_crl", $"{slot} #{caRecord.CrlNumber}");
        return crl;
    }
}
