/*
 * Drives the MCP server handler end to end against a private copy of the sample PKI data, kept in
 * a temporary directory that is deleted after each test. Helpers build a tools/call request line,
 * add the approval token the handler expects, and unwrap the JSON text in the first content item.
 * The tests cover the stdio loop, issuance and chain checks, and refused writes. They also cover
 * CRL contents and signature, ledger tamper detection and PE signature checks.
 */
using System.Diagnostics;
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace FenmeLia.Mcp.Tests;

public sealed class McpServerTests : IDisposable
{
    private readonly string _pkiDir = Directory.CreateTempSubdirectory().FullName;

    public McpServerTests()
    {
        // Resolves the sample data four levels above the test output directory.
        var sample = Path.GetFullPath("../../../../pki-data", AppContext.BaseDirectory);
        // Only the ca subfolder is created before copying, because File.Copy does not create
        // target directories.
        Directory.CreateDirectory(Path.Combine(_pkiDir, "ca"));
        foreach (var file in Directory.GetFiles(sample, "*", SearchOption.AllDirectories))
            File.Copy(file, Path.Combine(_pkiDir, Path.GetRelativePath(sample, file)));
    }

    public void Dispose() => Directory.Delete(_pkiDir, true);

    /// <summary>
    /// The handler gets a passphrase provider, a token provider returning "token" and a
    /// per-instance write quota; a new handler is made per call unless one is passed in.
    /// </summary>
    private McpServerHandler Handler(int maxWrites = 20, string passphrase = "fenmelia-sample") => new(_pkiDir, () => passphrase, () => "token", maxWrites);

    private JsonNode Call(string tool, object args = null, McpServerHandler handler = null)
    {
        var arguments = JsonSerializer.SerializeToNode(args ?? new { }).AsObject();
        // TryAdd leaves an approvalToken already in args untouched, which lets a test send a wrong
        // one.
        arguments.TryAdd("approvalToken", "token");
        return JsonNode.Parse((handler ?? Handler()).HandleJsonLine(JsonSerializer.Serialize(new { id = 1, method = "tools/call", @params = new { name = tool, arguments } })));
    }

    private JsonNode Tool(string tool, object args = null) => JsonNode.Parse((string)Call(tool, args)["result"]["content"][0]["text"]);

    private string Issue(string profile, string[] sans = null) => (string)Tool("issue_leaf_certificate", new { commonName = "leaf.test", profile, sans })["SerialNumberHex"];

    private bool ChainValid(string serial, string issuerSlot, string requiredEkuOid = null) =>
        (bool)Tool("verify_chain", new { certPath = Path.Combine(_pkiDir, "mcp-out", serial + ".crt"), issuerSlot, requiredEkuOid })["Valid"];

    [Fact]
    public async Task Main_AnswersEachLine()
    {
        Environment.SetEnvironmentVariable("FENMELIA_PKI_DIR", _pkiDir);
        // Seven input lines: initialize, tools/list, an unknown method with and without an id, a
        // non-string method, unparsable text and a status call.
        Console.SetIn(new StringReader("{\"method\":\"initialize\"}\n{\"method\":\"tools/list\"}\n{\"id\":1,\"method\":\"nope\"}\n{\"method\":\"nope\"}\n{\"method\":5}\nnot json\n{\"method\":\"tools/call\",\"params\":{\"name\":\"pki_status\"}}\n"));
        var output = new StringWriter();
        Console.SetOut(output);
        Assert.Equal(0, await McpServerHandler.Main());
        var text = output.ToString();
        Assert.Contains("fenmelia-mcp", text);
        // Ten parts means "tier" appears nine times in the output.
        Assert.Equal(10, text.Split("\"tier\"").Length);
        Assert.Contains("-32601", text);
        Assert.Contains("-32700", text);
        Assert.Contains("FenmeLia Sample PKI", text);
        // Seven parts means the output holds six newline characters.
        Assert.Equal(7, text.Split('\n').Length);
    }

    [Fact]
    public void InspectCertificate_ReadsIt() =>
        Assert.Equal("CN=FenmeLia CodeSigning CA", (string)Tool("inspect_certificate", new { certPath = Path.Combine(_pkiDir, "ca", "CodeSigning.crt") })["subject"]);

    [Fact]
    public void IssueLeaf_ChainsToItsOwnSlotAndEkuOnly_AndIsCounted()
    {
        var tls = Issue("InternalTls", ["leaf.test", "127.0.0.1"]);
        var code = Issue("CodeSigning");
        Assert.True(ChainValid(tls, "InternalTls") && ChainValid(code, "CodeSigning", "1.3.6.1.5.5.7.3.3"));
        // The TLS leaf must fail under the CodeSigning CA, and also under its own CA once the
        // code-signing EKU is required.
        Assert.False(ChainValid(tls, "CodeSigning") || ChainValid(tls, "InternalTls", "1.3.6.1.5.5.7.3.3"));
        Assert.Equal([tls, code], Tool("list_certificates").AsArray().Select(c => (string)c["SerialNumberHex"]));
        // The count of 2 assumes the copied sample manifest lists no issued certificates
        // beforehand.
        Assert.Equal(2, (int)Tool("pki_status")["issuedCertificatesCount"]);
    }

    [Fact]
    public void WriteTools_RefuseBadInputTokenQuotaAndKillSwitch()
    {
        Assert.NotNull(Call("issue_leaf_certificate")["error"]);
        Assert.NotNull(Call("issue_leaf_certificate", new { commonName = "x" }, Handler(passphrase: "wrong"))["error"]);
        // The misspelled token reaches the handler because TryAdd keeps it; -32003 is the refusal
        // code expected here.
        Assert.Equal(-32003, (int)Call("issue_leaf_certificate", new { commonName = "x", approvalToken = "tokem" })["error"]["code"]);
        // None of the refused issue calls may have created the output folder.
        Assert.False(Directory.Exists(Path.Combine(_pkiDir, "mcp-out")));
        var limited = Handler(maxWrites: 1);
        // The same limited handler is reused, so the first rotation spends its single allowed
        // write.
        Assert.NotNull(Call("rotate_crl", null, limited)["result"]);
        Assert.Equal(-32029, (int)Call("rotate_crl", null, limited)["error"]["code"]);
        // The kill switch is checked with a fresh handler, so this refusal cannot come from the
        // quota.
        File.WriteAllText(Path.Combine(_pkiDir, ".killswitch"), "");
        Assert.Equal(-32010, (int)Call("rotate_crl")["error"]["code"]);
    }

    [Fact]
    public void RevokeAndRotateCrl_ListTheSerial_RaiseTheNumber_AndSignWithTheSlotCa()
    {
        var serial = Issue("CodeSigning");
        // Sending the serial in lowercase exercises the case-insensitive lookup.
        Assert.True((bool)Tool("revoke_certificate", new { serialNumberHex = serial.ToLowerInvariant() })["Revoked"]);
        Tool("rotate_crl");
        var bytes = File.ReadAllBytes(Path.Combine(_pkiDir, "crl", "CodeSigning.crl"));
        Assert.True(CertificateRevocationListBuilder.Load(bytes, out var number).RemoveEntry(Convert.FromHexString(serial)));
        // Revoking publishes #1 and rotate_crl publishes #2.
        Assert.Equal(2, number);
        // A CRL is a sequence of the to-be-signed list, the signature algorithm and the signature
        // bit string. The signature is checked over the raw to-be-signed bytes with the
        // CodeSigning CA public key.
        var crl = new AsnReader(bytes, AsnEncodingRules.DER).ReadSequence();
        var tbs = crl.ReadEncodedValue();
        crl.ReadSequence();
        using var ca = X509CertificateLoader.LoadCertificateFromFile(Path.Combine(_pkiDir, "ca", "CodeSigning.crt"));
        Assert.True(ca.GetECDsaPublicKey().VerifyData(tbs.Span, crl.ReadBitString(out _), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));
    }

    [Fact]
    public void AuditVerify_HoldsAfterWrites_AndBreaksOnAnEditedLine()
    {
        Issue("InternalTls");
        Assert.True((bool)Tool("audit_verify")["Valid"]);
        var ledger = Path.Combine(_pkiDir, "audit-ledger.jsonl");
        File.WriteAllLines(ledger, [File.ReadAllLines(ledger)[0].Replace("leaf.test", "leaf.evil")]);
        Assert.Equal(1, (int)Tool("audit_verify")["BrokenAtLine"]);
    }

    [Fact]
    public void VerifyPeSignature_AcceptsSigned_AndRejectsTamperedOrUnsigned()
    {
        var leaf = Path.Combine(_pkiDir, "mcp-out", Issue("CodeSigning"));
        var unsigned = Path.Combine(AppContext.BaseDirectory, "FenmeLia.Mcp.dll");
        // Signs a copy of the test assembly with the new leaf's certificate and key through the
        // external osslsigncode tool.
        Process.Start("osslsigncode", ["sign", "-certs", leaf + ".crt", "-key", leaf + ".key", "-h", "sha256", "-in", unsigned, "-out", leaf + ".dll"]).WaitForExit();
        bool Valid(string path) => (bool)Tool("verify_pe_signature", new { filePath = path })["Valid"];
        Assert.True(Valid(leaf + ".dll"));
        var bytes = File.ReadAllBytes(leaf + ".dll");
        // Flipping one byte after signing changes the file, so the check is expected to fail.
        bytes[1024] ^= 0xFF;
        File.WriteAllBytes(leaf + ".dll", bytes);
        // The original assembly has no certificate table and must be reported invalid too.
        Assert.False(Valid(leaf + ".dll") || Valid(unsigned));
    }
}
