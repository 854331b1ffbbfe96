/*
 * Keeps an append-only audit log in JSON Lines, where each entry carries the hash of the one
 * before it, starting from a genesis value of 64 zeros. Append reads the file to continue the
 * sequence and the chain. VerifyIntegrity replays every line and reports the first one whose
 * sequence, link or own hash disagrees.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace FenmeLia.Core;

public sealed record AuditEntry(long Sequence, DateTime TimestampUtc, string Actor, string Action, string Detail, string PreviousHash, string Hash);

public sealed class WormAuditLedger
{
    private static readonly string _genesisHash = new('0', 64);
    private readonly string _ledgerPath;

    public WormAuditLedger(string pkiDir) => _ledgerPath = Path.Combine(pkiDir, "audit-ledger.jsonl");

    private string[] Lines => File.Exists(_ledgerPath) ? File.ReadAllLines(_ledgerPath) : [];

    public void Append(string actor, string action, string detail)
    {
        var lines = Lines;
        // Only the last line is parsed; an empty or missing file starts at sequence 1 with the
        // genesis hash.
        var last = lines.Length == 0 ? null : JsonSerializer.Deserialize<AuditEntry>(lines[^1]);
        var entry = new AuditEntry((last?.Sequence ?? 0) + 1, DateTime.UtcNow, actor, action, detail, last?.Hash ?? _genesisHash, string.Empty);
        // The hash is computed while Hash is still empty, which matches how ComputeHash blanks it
        // during verification.
        File.AppendAllText(_ledgerPath, JsonSerializer.Serialize(entry with { Hash = ComputeHash(entry) }) + "\n");
    }

    public AuditVerificationResult VerifyIntegrity()
    {
        var lines = Lines;
        var previousHash = _genesisHash;
        for (var i = 0; i < lines.Length; i++)
        {
            AuditEntry? entry;
            try { entry = JsonSerializer.Deserialize<AuditEntry>(lines[i]); }
            catch (JsonException) { entry = null; }
            // Sequences must run 1, 2, 3 with no gaps, so deleting or reordering lines also breaks
            // verification.
            if (entry == null || entry.Sequence != i + 1 || entry.PreviousHash != previousHash || entry.Hash != ComputeHash(entry))
                return new AuditVerificationResult(false, lines.Length, i + 1);
            previousHash = entry.Hash;
        }
        return new AuditVerificationResult(true, lines.Length, null);
    }

    /// <summary>
    /// Serializing with Hash blanked makes the hash cover every other field, including the
    /// timestamp and the previous hash.
    /// </summary>
    private static string ComputeHash(AuditEntry entry) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(entry with { Hash = string.Empty }))));
}
