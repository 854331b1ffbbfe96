/*
 * Checks an Authenticode-signed PE file in stages. It finds the certificate table through the PE
 * headers and verifies the embedded PKCS#7 signature over its signed content. It then recomputes
 * the file digest, compares it with the digest stored in that content, and builds the signer's
 * chain to the given root for code signing. The result is valid only when both digest and chain
 * pass. An empty certificate table or a failing signature returns early with a reason.
 */
using System;
using System.Buffers.Binary;
using System.Formats.Asn1;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

namespace FenmeLia.Core;

public static class AuthenticodePeVerifier
{
    public static PeSignatureResult VerifyPeSignature(string filePath, X509Certificate2 root, X509Certificate2[] intermediates)
    {
        var file = File.ReadAllBytes(filePath);
        int Int32At(int offset) => BinaryPrimitives.ReadInt32LittleEndian(file.AsSpan(offset));
        var peOffset = Int32At(0x3C);
        if (Int32At(peOffset) != 0x4550) throw new InvalidDataException("Not a PE file.");
        // The optional header follows the 4-byte PE signature and the 20-byte COFF header.
        var optionalHeader = peOffset + 24;
        var magic = BinaryPrimitives.ReadUInt16LittleEndian(file.AsSpan(optionalHeader));
        if (magic is not (0x10B or 0x20B)) throw new InvalidDataException("Unknown PE optional header magic.");
        var checksumOffset = optionalHeader + 64;
        // The checksum sits at +64 in both layouts. The data directories start at +96 for PE32 and
        // +112 for PE32+, and the certificate table is entry 4 of 8 bytes each, giving 128 or 144.
        var certDirectoryOffset = optionalHeader + (magic == 0x20B ? 144 : 128);
        var tableOffset = Int32At(certDirectoryOffset);
        var tableSize = Int32At(certDirectoryOffset + 4);
        if (tableSize == 0) return new PeSignatureResult(false, "Not signed: no certificate table.", null, false, null);

        var cms = new SignedCms();
        // The table begins with an 8-byte WIN_CERTIFICATE header whose first field is the entry
        // length, so the PKCS#7 blob is that length minus 8, starting right after the header.
        cms.Decode(file.AsSpan(tableOffset + 8, Int32At(tableOffset) - 8));
        var signer = cms.SignerInfos[0];
        // CheckSignature(true) verifies the signature alone; chain trust is judged further down
        // against the caller's root.
        try { signer.CheckSignature(true); }
        catch (CryptographicException ex) { return new PeSignatureResult(false, "Bad signature: " + ex.Message, signer.Certificate?.Subject, false, null); }

        // The signed content is SpcIndirectDataContent: its first element is skipped, and the
        // second, DigestInfo, yields the hash algorithm OID and the expected digest.
        var digestInfo = new AsnReader(cms.ContentInfo.Content, AsnEncodingRules.BER).ReadSequence();
        digestInfo.ReadEncodedValue();
        digestInfo = digestInfo.ReadSequence();
        var algorithm = HashAlgorithmName.FromOid(digestInfo.ReadSequence().ReadObjectIdentifier());
        var expectedDigest = digestInfo.ReadOctetString();

        using var hash = IncrementalHash.CreateHash(algorithm);
        // The hash covers the whole file except the 4-byte checksum, the 8-byte certificate table
        // directory entry and the certificate table itself, since the signature cannot cover them.
        hash.AppendData(file, 0, checksumOffset);
        hash.AppendData(file, checksumOffset + 4, certDirectoryOffset - checksumOffset - 4);
        hash.AppendData(file, certDirectoryOffset + 8, tableOffset - certDirectoryOffset - 8);
        hash.AppendData(file, tableOffset + tableSize, file.Length - tableOffset - tableSize);
        var digestMatches = hash.GetHashAndReset().AsSpan().SequenceEqual(expectedDigest);

        // Intermediates from the caller and those carried in the signature are both offered; the
        // OID is the code-signing purpose.
        var chain = PkiHierarchyEngine.VerifyCertificateChain(signer.Certificate!, root, [.. intermediates, .. cms.Certificates], "1.3.6.1.5.5.7.3.3");
        var reason = !digestMatches ? "Digest mismatch." : chain.Valid ? null : "Signer chain not valid for code signing.";
        return new PeSignatureResult(digestMatches && chain.Valid, reason, signer.Certificate!.Subject, digestMatches, chain);
    }
}
