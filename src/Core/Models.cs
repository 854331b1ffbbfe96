/*
 * Records and enums that make up the persisted PKI manifest and the results of chain, ledger and
 * PE signature checks; both enums are written to JSON as their names rather than numbers.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Serialization;

namespace FenmeLia.Core;

[JsonConverter(typeof(JsonStringEnumConverter<CaSlotKind>))]
public enum CaSlotKind { OfflineRoot, CodeSigning, InternalTls }

/// <summary>
/// Member names must match CaSlotKind names, because issuance maps a profile to its issuing CA slot
/// by parsing the name.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<LeafProfileKind>))]
public enum LeafProfileKind { InternalTls, CodeSigning }

public sealed record PkiManifest(string AuthorityName, Dictionary<CaSlotKind, CaRecord> CAs, List<IssuedCertificateRecord> IssuedCertificates);

public sealed record CaRecord(CaSlotKind Slot, string Subject, string Sha256Thumbprint, DateTime NotAfterUtc, long CrlNumber);

/// <summary>
/// Positional fields are fixed at issuance; only the revocation properties change later, and
/// Revoked is derived from the timestamp. Sha256Thumbprint is lowercase hex of SHA-256 over the DER
/// bytes.
/// </summary>
public sealed record IssuedCertificateRecord(string SerialNumberHex, string Subject, LeafProfileKind Profile, CaSlotKind IssuerSlot, DateTime NotAfterUtc, string Sha256Thumbprint)
{
    public bool Revoked => RevokedAtUtc != null;
    public DateTime? RevokedAtUtc { get; set; }
    [JsonConverter(typeof(JsonStringEnumConverter<X509RevocationReason>))]
    public X509RevocationReason? RevocationReason { get; set; }
}

public sealed class LeafIssueRequest
{
    public LeafProfileKind Profile { get; set; }
    public string CommonName { get; set; } = string.Empty;
    public List<string> Sans { get; set; } = new();
    public int ValidityDays { get; set; }
    public string Actor { get; set; } = string.Empty;
}

public sealed record ChainVerificationResult(bool Valid, string[] Status, string[] Chain);

/// <summary>
/// BrokenAtLine is the 1-based line of the first failing ledger entry, and null when every entry
/// passes.
/// </summary>
public sealed record AuditVerificationResult(bool Valid, int EntryCount, int? BrokenAtLine);

public sealed record PeSignatureResult(bool Valid, string? Reason, string? SignerSubject, bool DigestMatches, ChainVerificationResult? Chain);
