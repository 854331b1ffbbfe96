/*
 * Runs a line-based JSON-RPC 2.0 tool server over standard input and output, with read-only PKI
 * inspection and verification tools and three write tools that issue certificates, revoke them or
 * publish CRLs. Main reads each non-blank line and passes it to HandleJsonLine, which parses it,
 * dispatches on the method and returns a serialized response or an empty string. Tool calls go
 * through HandleToolCall, which puts the write tools behind a kill switch, a per-minute quota and
 * an approval token before running the matching Exec method. The quota counter and its window
 * start are instance fields shared by every call on one handler.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using FenmeLia.Core;

namespace FenmeLia.Mcp;

public sealed class McpServerHandler
{
    /// <summary>
    /// Passed to every engine call and also used to locate the .killswitch marker file.
    /// </summary>
    private readonly string _pkiDir;
    /// <summary>
    /// Invoked anew for each write operation, so the passphrase is read at the time of use, and its
    /// UTF-8 bytes are zeroed after each call.
    /// </summary>
    private readonly Func<string> _getCaPassphrase;
    /// <summary>
    /// A null or empty value from this provider makes every write tool call fail the approval
    /// check.
    /// </summary>
    private readonly Func<string> _getExpectedApprovalToken;
    private readonly int _maxWritesPerMinute;
    /// <summary>
    /// Fixed-window quota: the count drops once per approved write and is refilled to
    /// _maxWritesPerMinute once more than 60,000 ms have passed since _lastResetTicks, which counts
    /// milliseconds since system start and so ignores wall-clock changes.
    /// </summary>
    private int _writeCallsRemaining;
    private long _lastResetTicks = Environment.TickCount64;

    public McpServerHandler(string pkiDir, Func<string> getCaPassphrase, Func<string>? getExpectedApprovalToken = null, int maxWritesPerMinute = 20)
    {
        _pkiDir = pkiDir;
        _getCaPassphrase = getCaPassphrase;
        // Without an explicit provider, the environment variable is read on each write call rather
        // than cached.
        _getExpectedApprovalToken = getExpectedApprovalToken ?? (() => Environment.GetEnvironmentVariable("FENMELIA_MCP_APPROVAL_TOKEN"));
        _maxWritesPerMinute = maxWritesPerMinute;
        // The first window starts full, so up to maxWritesPerMinute writes are allowed right after
        // construction.
        _writeCallsRemaining = maxWritesPerMinute;
    }

    /// <summary>
    /// Either trigger is enough: the variable must equal exactly "1" under ordinal comparison, so
    /// "true" or " 1" do not count; otherwise the marker file decides. It is checked on each call,
    /// so creating the file blocks the next write.
    /// </summary>
    public bool IsKillSwitchActive()
    {
        if (string.Equals(Environment.GetEnvironmentVariable("FENMELIA_MCP_KILLSWITCH"), "1", StringComparison.Ordinal))
            return true;
        return File.Exists(Path.Combine(_pkiDir, ".killswitch"));
    }

    public string HandleJsonLine(string line)
    {
        JsonNode? requestNode;
        try
        {
            requestNode = JsonNode.Parse(line);
        }
        catch (Exception ex)
        {
            // -32700 is the JSON-RPC parse error code, and the id is null because no request could
            // be read.
            return ErrorResponse(null, -32700, "Parse error: " + ex.Message);
        }

        // Valid JSON that is not an object, such as an array or number, is rejected here.
        if (requestNode is not JsonObject request)
            return ErrorResponse(null, -32600, "Invalid JSON-RPC request object.");

        // Cloned so the response carries its own copy of the id, detached from the request tree.
        var id = request["id"]?.DeepClone();

        try
        {
            // A missing method becomes an empty string and falls to the default branch, while a
            // non-string method throws and is reported through the catch below.
            var method = request["method"]?.GetValue<string>() ?? string.Empty;
            switch (method)
            {
                case "initialize":
                    return OkResponse(id, new { protocolVersion = "2024-11-05", serverInfo = new { name = "fenmelia-mcp", version = "1.0.0" }, capabilities = new { tools = new { listChanged = false } } });

                case "tools/list":
                    return OkResponse(id, new { tools = GetToolDefinitions() });

                case "tools/call":
                    return HandleToolCall(id, request["params"] as JsonObject);

                default:
                    // Unknown methods without an id are treated as notifications and yield an
                    // empty string, which Main does not write; the known methods above reply even
                    // without an id.
                    return request.ContainsKey("id") ? ErrorResponse(id, -32601, "Method not found: " + method) : string.Empty;
            }
        }
        catch (Exception ex)
        {
            // Any exception from a tool, including missing-argument and enum parse errors, becomes
            // a -32000 error carrying the exception message.
            return ErrorResponse(id, -32000, ex.Message);
        }
    }

    private string HandleToolCall(JsonNode? id, JsonObject? @params)
    {
        if (@params == null) return ErrorResponse(id, -32602, "Missing params.");

        var name = @params["name"]?.GetValue<string>() ?? string.Empty;
        // Missing or non-object arguments become an empty object, so tools see every key as null
        // and fall back to their defaults or throw.
        var arguments = @params["arguments"] as JsonObject ?? new JsonObject();

        // Only these three names pass through the gates below; unknown names skip them and fail at
        // the switch.
        bool isWriteTool = name == "issue_leaf_certificate" || name == "revoke_certificate" || name == "rotate_crl";
        
        if (isWriteTool)
        {
            // The kill switch is checked first, so a blocked call neither spends quota nor reads
            // the approval token.
            if (IsKillSwitchActive())
                return ErrorResponse(id, -32010, "ERR_KILLSWITCH_ACTIVE (N-1288): FENMELIA MCP write tools are blocked.");

            var currentTicks = Environment.TickCount64;
            // Example: with a limit of 20, after 20 approved writes the 21st is refused with
            // -32029 until more than 60,000 ms have passed since the last reset, and then the
            // count returns to 20.
            if (currentTicks - _lastResetTicks > 60_000)
            {
                _writeCallsRemaining = _maxWritesPerMinute;
                _lastResetTicks = currentTicks;
            }
            if (_writeCallsRemaining <= 0)
                return ErrorResponse(id, -32029, "ERR_RATE_LIMIT (N-0503): Maximum MCP write quota reached.");

            // Dual-Approval Token Check (N-1111)
            var expected = _getExpectedApprovalToken();
            var provided = arguments["approvalToken"]?.GetValue<string>() ?? string.Empty;
            // An empty expected token rejects every call. The character-length check runs before
            // the byte comparison, which does not stop at the first differing byte.
            if (string.IsNullOrEmpty(expected) || provided.Length != expected.Length ||
                !CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(provided), Encoding.UTF8.GetBytes(expected)))
            {
                return ErrorResponse(id, -32003, "ERR_APPROVAL_REQUIRED (N-1111): Valid approvalToken required for R1..R4 tool.");
            }

            // Quota is spent only after every gate passes, and it is not given back if the tool
            // then throws.
            _writeCallsRemaining--;
        }

        object? toolResult = name switch
        {
            "pki_status" => ExecPkiStatus(),
            "list_certificates" => ExecListCertificates(),
            "inspect_certificate" => ExecInspectCertificate(arguments),
            "verify_chain" => ExecVerifyChain(arguments),
            "verify_pe_signature" => ExecVerifyPe(arguments),
            "audit_verify" => new WormAuditLedger(_pkiDir).VerifyIntegrity(),
            "issue_leaf_certificate" => ExecIssueLeaf(arguments),
            "revoke_certificate" => ExecRevoke(arguments),
            "rotate_crl" => ExecRotateCrl(arguments),
            _ => throw new InvalidOperationException("Unknown MCP tool: " + name)
        };

        // The tool result is serialized to a JSON string and wrapped as a single text content
        // item, so clients receive JSON inside a string field.
        return OkResponse(id, new { content = new[] { new { type = "text", text = JsonSerializer.Serialize(toolResult) } } });
    }

    private object ExecPkiStatus()
    {
        var manifest = PkiHierarchyEngine.LoadManifest(_pkiDir);
        // The ledger integrity check reruns on every status call, and only its Valid flag is
        // reported.
        var audit = new WormAuditLedger(_pkiDir).VerifyIntegrity();
        
        // The revoked count is derived by filtering the issued certificates on their Revoked flag.
        return new
        {
            authority = manifest.AuthorityName,
            killSwitchActive = IsKillSwitchActive(),
            cas = manifest.CAs.Values.Select(c => new { c.Slot, c.Subject, c.Sha256Thumbprint, c.NotAfterUtc, c.CrlNumber }),
            issuedCertificatesCount = manifest.IssuedCertificates.Count,
            revokedCertificatesCount = manifest.IssuedCertificates.Count(c => c.Revoked),
            auditLedgerIntegrity = audit.Valid
        };
    }

    private object ExecListCertificates()
    {
        // The manifest's issued-certificate collection is returned as is and serialized by
        // HandleToolCall.
        var manifest = PkiHierarchyEngine.LoadManifest(_pkiDir);
        // Returns metadata only, never keys
        return manifest.IssuedCertificates;
    }

    private object ExecInspectCertificate(JsonObject args)
    {
        var certPath = args["certPath"]?.GetValue<string>() ?? throw new ArgumentException("certPath is required.");
        using var cert = X509CertificateLoader.LoadCertificateFromFile(certPath);
        
        // The thumbprint is the SHA-256 of the raw DER bytes in lowercase hex, not the SHA-1
        // Thumbprint property, and both validity times are converted to UTC.
        return new
        {
            subject = cert.Subject,
            issuer = cert.Issuer,
            serialNumber = cert.SerialNumber,
            thumbprint = Convert.ToHexStringLower(SHA256.HashData(cert.RawData)),
            notBefore = cert.NotBefore.ToUniversalTime(),
            notAfter = cert.NotAfter.ToUniversalTime(),
            hasPrivateKey = cert.HasPrivateKey
        };
    }

    private object ExecVerifyChain(JsonObject args)
    {
        var certPath = args["certPath"]?.GetValue<string>() ?? throw new ArgumentException("certPath is required.");
        var slotStr = args["issuerSlot"]?.GetValue<string>() ?? "CodeSigning";
        // Parsed case-insensitively, and an unknown slot name throws and becomes a -32000 error.
        var slot = Enum.Parse<CaSlotKind>(slotStr, true);
        
        var manifest = PkiHierarchyEngine.LoadManifest(_pkiDir);
        using var cert = X509CertificateLoader.LoadCertificateFromFile(certPath);
        // The chain is always anchored at OfflineRoot, with the chosen slot's CA as the only
        // intermediate.
        using var root = PkiHierarchyEngine.LoadCaPublicCert(_pkiDir, manifest, CaSlotKind.OfflineRoot);
        using var inter = PkiHierarchyEngine.LoadCaPublicCert(_pkiDir, manifest, slot);
        
        // When absent, null is passed and no EKU is required by this call.
        var reqEku = args["requiredEkuOid"]?.GetValue<string>();
        return PkiHierarchyEngine.VerifyCertificateChain(cert, root, new[] { inter }, reqEku);
    }

    private object ExecVerifyPe(JsonObject args)
    {
        var filePath = args["filePath"]?.GetValue<string>() ?? throw new ArgumentException("filePath is required.");
        var manifest = PkiHierarchyEngine.LoadManifest(_pkiDir);
        using var root = PkiHierarchyEngine.LoadCaPublicCert(_pkiDir, manifest, CaSlotKind.OfflineRoot);
        // PE verification is fixed to the OfflineRoot and CodeSigning CAs, and no slot argument is
        // read.
        using var code = PkiHierarchyEngine.LoadCaPublicCert(_pkiDir, manifest, CaSlotKind.CodeSigning);
        
        return AuthenticodePeVerifier.VerifyPeSignature(filePath, root, new[] { code });
    }

    private object ExecIssueLeaf(JsonObject args)
    {
        // A missing commonName is passed on as an empty string.
        var cn = args["commonName"]?.GetValue<string>() ?? string.Empty;
        var profileStr = args["profile"]?.GetValue<string>() ?? "InternalTls";
        var outputDir = args["outDir"]?.GetValue<string>() ?? Path.Combine(_pkiDir, "mcp-out");
        var sansList = new List<string>();
        // A non-array sans value is ignored, null or whitespace entries are dropped, and
        // non-string entries throw.
        if (args["sans"] is JsonArray sansArray)
        {
            foreach (var sNode in sansArray)
            {
                var s = sNode?.GetValue<string>();
                if (!string.IsNullOrWhiteSpace(s)) sansList.Add(s);
            }
        }

        // The bytes are taken before the try so the finally zeroes them even if profile parsing or
        // issuance throws.
        var pwdBytes = Encoding.UTF8.GetBytes(_getCaPassphrase());
        try
        {
            // Profile defaults to InternalTls, validity to 90 days, and the actor is fixed for
            // every issuance through this server.
            var req = new LeafIssueRequest
            {
                Profile = Enum.Parse<LeafProfileKind>(profileStr, true),
                CommonName = cn,
                Sans = sansList,
                ValidityDays = args["validityDays"]?.GetValue<int>() ?? 90,
                Actor = "fenmelia-mcp"
            };

            var (cert, record) = PkiHierarchyEngine.IssueLeafCertificate(_pkiDir, pwdBytes, req, outputDir);
            // Only the record is returned, so the certificate object is disposed immediately.
            cert.Dispose();
            return record;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(pwdBytes);
        }
    }

    private object ExecRevoke(JsonObject args)
    {
        var serial = args["serialNumberHex"]?.GetValue<string>() ?? throw new ArgumentException("serialNumberHex required.");
        // The reason is matched case-insensitively against X509RevocationReason and defaults to
        // CessationOfOperation.
        var reasonStr = args["reason"]?.GetValue<string>() ?? "CessationOfOperation";
        
        var pwdBytes = Encoding.UTF8.GetBytes(_getCaPassphrase());
        try
        {
            return RevocationAndOcspService.RevokeCertificate(_pkiDir, pwdBytes, serial, Enum.Parse<X509RevocationReason>(reasonStr, true), "fenmelia-mcp");
        }
        finally
        {
            CryptographicOperations.ZeroMemory(pwdBytes);
        }
    }

    private object ExecRotateCrl(JsonObject args)
    {
        // Defaults to the CodeSigning slot when no caSlot is given.
        var slotStr = args["caSlot"]?.GetValue<string>() ?? "CodeSigning";
        var pwdBytes = Encoding.UTF8.GetBytes(_getCaPassphrase());
        try
        {
            var crlBytes = RevocationAndOcspService.PublishCrl(_pkiDir, Enum.Parse<CaSlotKind>(slotStr, true), pwdBytes, "fenmelia-mcp", 7);
            // Only the size of the published CRL is reported, not its bytes.
            return new { status = "OK", caSlot = slotStr, crlSizeBytes = crlBytes.Length };
        }
        finally
        {
            CryptographicOperations.ZeroMemory(pwdBytes);
        }
    }

    /// <summary>
    /// The tiers are descriptive only; HandleToolCall gates tools by name, not by tier.
    /// </summary>
    private static object[] GetToolDefinitions() => new object[]
    {
        new { name = "pki_status", tier = "R0", description = "Read-only PKI hierarchy, audit and kill-switch state." },
        new { name = "list_certificates", tier = "R0", description = "Read-only list of issued certificate metadata (never keys)." },
        new { name = "inspect_certificate", tier = "R0", description = "Read-only X.509 public certificate inspection." },
        new { name = "verify_chain", tier = "R0", description = "Read-only CustomRootTrust X.509 chain verification." },
        new { name = "verify_pe_signature", tier = "R0", description = "Read-only Authenticode PE signature verification." },
        new { name = "audit_verify", tier = "R0", description = "Verify SHA-256 WORM ledger integrity." },
        new { name = "issue_leaf_certificate", tier = "R2", description = "Issue leaf certificate (requires approvalToken; blocked by kill-switch)." },
        new { name = "revoke_certificate", tier = "R3", description = "Revoke certificate and publish CRL v2 (requires approvalToken)." },
        new { name = "rotate_crl", tier = "R1", description = "Publish fresh CRL v2 (requires approvalToken)." }
    };

    /// <summary>
    /// When the request had no id, the id serializes as null.
    /// </summary>
    private static string OkResponse(JsonNode? id, object result) => JsonSerializer.Serialize(new { jsonrpc = "2.0", id, result });
    private static string ErrorResponse(JsonNode? id, int code, string message) => JsonSerializer.Serialize(new { jsonrpc = "2.0", id, error = new { code, message } });

    public static async Task<int> Main()
    {
        // Falls back to a pki-data folder under the current directory.
        var pkiDir = Environment.GetEnvironmentVariable("FENMELIA_PKI_DIR") ?? Path.Combine(Environment.CurrentDirectory, "pki-data");
        // A missing passphrase variable yields an empty string.
        var handler = new McpServerHandler(pkiDir, () => Environment.GetEnvironmentVariable("FENMELIA_CA_PASSPHRASE") ?? string.Empty, maxWritesPerMinute: 20);
        string? line;
        while ((line = await Console.In.ReadLineAsync()) != null)
        {
            // Blank lines are skipped without any reply.
            if (string.IsNullOrWhiteSpace(line)) continue;
            // Empty responses from notifications are not written, and each response goes out as
            // one line.
            if (handler.HandleJsonLine(line) is { Length: > 0 } response) Console.WriteLine(response);
            // Flushing after each line lets the client read the reply before it sends the next
            // request.
            await Console.Out.FlushAsync();
        }
        // Returns 0 once standard input reaches end of stream.
        return 0;
    }
}
