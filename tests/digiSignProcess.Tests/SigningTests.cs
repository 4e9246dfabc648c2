/*
 * Exercises the signing endpoints of LocalApiServer over HTTP, with the real Signer on a fixed
 * port. It uses the certificate named by Support.Serial and the expired one that
 * Support.ExpiredSerial adds to the store. ApiServer is an xUnit class fixture, so a single server
 * starts before the first SigningTests test and stops after the last. Each result is checked with
 * an independent verifier: SignedCms for CMS, SignedXml or XadesSigner.Verify for XML, and a
 * hand-parsed /ByteRange for PDF. Error cases pin both the error code and whether it comes with
 * HTTP 400 or with 200 and ok false.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using Newtonsoft.Json.Linq;
using Xunit;
using static Support;

/// <summary>The local API with the real Signer, as Form1 joins them.</summary>
public sealed class ApiServer : IDisposable
{
    public const int Port = 38930;
    /// <summary>
    /// The server key is Support.Key, the default key of Call, so every request passes unless a
    /// test says otherwise.
    /// </summary>
    private readonly LocalApiServer _server = new LocalApiServer(Port, new Signer(), Key);

    public ApiServer()
    {
        _server.Start();
    }

    public void Dispose()
    {
        _server.Stop();
    }
}

public class SigningTests : IClassFixture<ApiServer>
{
    private const int Port = ApiServer.Port;

    private static JObject Post(string path, object body, int status = 200)
    {
        return Call(Port, "POST", path, body, status: status);
    }

    /// <summary>
    /// Error asserts ok is false and returns the code. Its default status is 200 because several
    /// failures, such as CERT_EXPIRED, arrive with HTTP 200.
    /// </summary>
    private static string Error(string path, object body, int status = 200)
    {
        JObject res = Post(path, body, status);
        Assert.False((bool)res["ok"]);
        return (string)res["error"];
    }

    [Fact]
    public void CertsListsStandInWithSerialTaxCodeAndDates()
    {
        JToken cert = Call(Port, "GET", "/certs")["certs"].Single(c => (string)c["serial"] == Serial);
        X509Certificate2 stored = StandInCert();
        Assert.Equal("0101234567", (string)cert["taxCode"]);
        Assert.Equal("Cong ty Thu nghiem", (string)cert["commonName"]);
        // The API dates are converted to local time before comparison, because X509Certificate2
        // reports NotBefore and NotAfter in local time.
        Assert.Equal(stored.NotBefore, cert["notBefore"].ToObject<DateTime>().ToLocalTime());
        Assert.Equal(stored.NotAfter, cert["notAfter"].ToObject<DateTime>().ToLocalTime());
        Assert.False((bool)cert["isExpired"]);
        // The expired certificate sits in the same store but must not be listed.
        Assert.DoesNotContain(Call(Port, "GET", "/certs")["certs"], c => (string)c["serial"] == ExpiredSerial());
    }

    [Fact]
    public void SignTextGivesAttachedCmsThatVerifies()
    {
        var cms = new SignedCms();
        cms.Decode(Convert.FromBase64String((string)Post("/sign/text", new { serial = Serial, payload = "Xác nhận" })["signed"]));
        // CheckSignature(true) verifies the signature only, without building a certificate chain.
        cms.CheckSignature(true);
        Assert.Equal("Xác nhận", Encoding.UTF8.GetString(cms.ContentInfo.Content));
        Assert.Equal(Serial, cms.SignerInfos[0].Certificate.SerialNumber);

        // A page that names no charset sends UTF-8, also to a program whose ANSI code page is not.
        using (var app = new AppProcess("", psi => psi.EnvironmentVariables["LC_ALL"] = "C"))
        {
            // charset: false strips the charset from Content-Type. The process started with
            // LC_ALL=C must still read the body as UTF-8, so the signed content keeps its accents.
            cms.Decode(Convert.FromBase64String((string)Call(app.WaitPort(), "POST", "/sign/text", new { serial = Serial, payload = "Xác nhận" }, charset: false)["signed"]));
            Assert.Equal("Xác nhận", Encoding.UTF8.GetString(cms.ContentInfo.Content));
        }
    }

    [Fact]
    public void SignTextErrorsAndSerialMatching()
    {
        // An expired serial gives CERT_EXPIRED and an unknown serial gives SIGN_FAILED, both with
        // HTTP 200, while a missing serial gives BAD_REQUEST with 400.
        Assert.Equal("CERT_EXPIRED", Error("/sign/text", new { serial = ExpiredSerial(), payload = "x" }));
        Assert.Equal("BAD_REQUEST", Error("/sign/text", new { payload = "x" }, 400));
        Assert.Equal("SIGN_FAILED", Error("/sign/text", new { serial = "0BADC0DE", payload = "x" }));
        // The serial matches ignoring case and spaces.
        string spaced = Regex.Replace(Serial.ToLowerInvariant(), "(..)", "$1 ");
        Assert.True((bool)Post("/sign/text", new { serial = spaced, payload = "x" })["ok"]);
    }

    [Fact]
    public void SignDetachedGivesCmsThatVerifiesAgainstContent()
    {
        byte[] content = { 1, 2, 3, 250 };
        // For a detached signature the content is given to SignedCms before Decode, so
        // CheckSignature checks against it; the byte 250 puts a value above 127 into the content.
        var cms = new SignedCms(new ContentInfo(content), true);
        cms.Decode(Convert.FromBase64String((string)Post("/sign/detached", new { serial = Serial, contentBase64 = Convert.ToBase64String(content) })["signed"]));
        cms.CheckSignature(true);

        Assert.Equal("BAD_REQUEST", Error("/sign/detached", new { serial = Serial, contentBase64 = "không phải base64" }, 400));
        // On this endpoint the expired serial is expected to give SIGN_FAILED rather than
        // CERT_EXPIRED.
        Assert.Equal("SIGN_FAILED", Error("/sign/detached", new { serial = ExpiredSerial(), contentBase64 = "AQ==" }));
    }

    /// <summary>
    /// The Data element carries Id="D1", and the XAdES checks verify the signature with id
    /// "SIG-D1".
    /// </summary>
    private static string Invoice = "<Invoice>\n  <Data Id=\"D1\"><Total>100</Total></Data>\n  <Sigs><Sig/></Sigs>\n</Invoice>";

    private static JObject SignXml(string standard, string xpathdata = "/Invoice/Data", string xpathsign = "/Invoice/Sigs/Sig")
    {
        return Post("/sign/xml", new
        {
            serial = Serial,
            payloadBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(Invoice)),
            xpathdata,
            xpathsign,
            standard
        });
    }

    private static XmlDocument Signed(JObject res)
    {
        Assert.True((bool)res["ok"], (string)res["error"]);
        // PreserveWhitespace keeps the invoice's newlines and indentation, which the signed digest
        // covers; loading without it would change the bytes and fail verification.
        var doc = new XmlDocument { PreserveWhitespace = true };
        doc.LoadXml(Encoding.UTF8.GetString(Convert.FromBase64String((string)res["signed"])));
        return doc;
    }

    [Fact]
    public void SignXmlXadesGivesSignatureThatVerifies()
    {
        XmlDocument doc = Signed(SignXml("XADES"));
        Assert.True(XadesSigner.Verify(doc.OuterXml, "SIG-D1", StandInCert()));
        var ns = new XmlNamespaceManager(doc.NameTable);
        ns.AddNamespace("xades", XadesSigner.XadesNamespace);
        // The second child of xades:IssuerSerial must hold the certificate serial written in
        // decimal.
        Assert.Equal(XadesSigner.SerialToDecimal(Serial), doc.SelectSingleNode("//xades:IssuerSerial/*[2]", ns).InnerText);
        Assert.NotNull(doc.SelectSingleNode("/Invoice/Sigs/Sig/*[local-name()='Signature']"));
    }

    [Fact]
    public void SignXmlDsigGivesEnvelopedSignatureWithProperties()
    {
        XmlDocument doc = Signed(SignXml("DSIG"));
        var sig = (XmlElement)doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0];
        var signedXml = new SignedXml(doc);
        signedXml.LoadXml(sig);
        Assert.True(signedXml.CheckSignature(StandInCert(), true));
        // From the DSIG cutoff on, a DSIG request is signed as XAdES.
        Assert.Equal(SignSettings.IsDsigAllowed, doc.GetElementsByTagName("SignatureProperties").Count == 1);
    }

    [Fact]
    public void SignXmlErrorsAndMissingSignNode()
    {
        // An unknown standard gives 400, and so does a request that has no xpathsign.
        Assert.Equal("UNSUPPORTED_STANDARD", Error("/sign/xml", new { serial = Serial, payloadBase64 = "PGEvPg==", xpathdata = "/a", xpathsign = "/a", standard = "PADES" }, 400));
        Assert.Equal("BAD_REQUEST", Error("/sign/xml", new { serial = Serial, payloadBase64 = "PGEvPg==", xpathdata = "/a" }, 400));
        // XPath failures come back as the error field of a normal response, not as 400.
        Assert.Equal("XPATH_DATA_NOT_FOUND", (string)SignXml("XADES", xpathdata: "/Invoice/None")["error"]);
        Assert.Equal("XPATH_SIGN_PARENT_NOT_FOUND", (string)SignXml("XADES", xpathsign: "/Invoice/None/Sig")["error"]);
        // When only the sign element is absent but its parent exists, /Invoice/NewSig is created
        // and holds the signature, which must still verify.
        XmlDocument doc = Signed(SignXml("XADES", xpathsign: "/Invoice/NewSig"));
        Assert.NotNull(doc.SelectSingleNode("/Invoice/NewSig/*[local-name()='Signature']"));
        Assert.True(XadesSigner.Verify(doc.OuterXml, "SIG-D1", StandInCert()));
        Assert.Equal("CERT_EXPIRED", Error("/sign/xml", new { serial = ExpiredSerial(), payloadBase64 = "PGEvPg==", xpathdata = "/a", xpathsign = "/a", standard = "XADES" }));
    }

    /// <summary>A one-page PDF; broken moves startxref so that the reader must rebuild it.</summary>
    private static byte[] Pdf(bool broken = false)
    {
        // The four objects are catalog, page tree, one A4-sized page and its content stream,
        // numbered 1 to 4 in this order.
        string[] objects =
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Contents 4 0 R >>",
            "<< /Length 20 >>\nstream\n0 0 m 100 100 l S\n\nendstream"
        };
        var pdf = new StringBuilder("%PDF-1.4\n");
        var xref = new StringBuilder("xref\n0 5\n0000000000 65535 f \n");
        for (int i = 0; i < objects.Length; i++)
        {
            // Each xref entry is the 10-digit byte offset where its object starts. StringBuilder
            // length equals byte offset here because the text is all ASCII.
            xref.AppendFormat("{0:D10} 00000 n \n", pdf.Length);
            pdf.AppendFormat("{0} 0 obj\n{1}\nendobj\n", i + 1, objects[i]);
        }
        // With broken set, startxref points 9 bytes past the real xref table, so a reader must
        // rebuild the table by scanning.
        int start = pdf.Length + (broken ? 9 : 0);
        pdf.Append(xref).Append("trailer\n<< /Size 5 /Root 1 0 R >>\nstartxref\n" + start + "\n%%EOF\n");
        return Encoding.ASCII.GetBytes(pdf.ToString());
    }

    /// <summary>Checks the adbe.pkcs7.detached CMS over the /ByteRange of the last signature.</summary>
    private static SignedCms VerifyPdf(byte[] pdf)
    {
        string text = Encoding.GetEncoding("ISO-8859-1").GetString(pdf);
        Assert.Contains("/adbe.pkcs7.detached", text);
        // The last /ByteRange belongs to the newest signature. Its four numbers are the start and
        // length of the bytes before the signature hole and of the bytes after it.
        int[] range = Regex.Matches(text, @"/ByteRange\s*\[\s*(\d+)\s+(\d+)\s+(\d+)\s+(\d+)").Cast<Match>().Last()
            .Groups.Cast<Group>().Skip(1).Select(g => int.Parse(g.Value)).ToArray();
        // The second piece must reach the end of the file, so nothing after the signature is left
        // unsigned.
        Assert.Equal(pdf.Length, range[2] + range[3]);
        byte[] signedBytes = pdf.Skip(range[0]).Take(range[1]).Concat(pdf.Skip(range[2]).Take(range[3])).ToArray();
        // The hole holds '<' hex '>', and one character is dropped at each end. For a range of 0
        // 1000 1100 500, the hex is the 98 characters from offset 1001.
        string hex = text.Substring(range[1] + 1, range[2] - range[1] - 2);
        byte[] der = Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
        // The hex is zero-padded past the CMS, so its true size comes from the DER header. For a
        // header 30 82 0A 1B, lengthBytes is 2 and length is 2 + 2 + 0x0A1B = 2595.
        int lengthBytes = der[1] & 0x7F;
        int length = 2 + lengthBytes + der.Skip(2).Take(lengthBytes).Aggregate(0, (a, b) => a * 256 + b);
        var cms = new SignedCms(new ContentInfo(signedBytes), true);
        cms.Decode(der.Take(length).ToArray());
        cms.CheckSignature(true);
        Assert.Equal(Serial, cms.SignerInfos[0].Certificate.SerialNumber);
        return cms;
    }

    /// <summary>
    /// The image text is decoded and re-encoded once at class load, so a malformed literal fails
    /// there rather than inside a test.
    /// </summary>
    private static readonly string Png = Convert.ToBase64String(Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAAAIAAAACCAIAAAD91JpzAAAAFklEQVR4nGP4z8DAwMDAxMDAwMDAAAANHQEDasKb6QAAAABJRU5ErkJggg=="));

    /// <summary>
    /// Each case pairs a hashalg with the digest OID expected in the CMS. An empty hashalg must
    /// give the same OID as SHA256, the default.
    /// </summary>
    [Theory]
    [InlineData(0, "SHA1", "1.3.14.3.2.26")]
    [InlineData(1, "SHA256", "2.16.840.1.101.3.4.2.1")]
    [InlineData(2, "SHA512", "2.16.840.1.101.3.4.2.3")]
    [InlineData(3, "", "2.16.840.1.101.3.4.2.1")]
    public void SignPdfGivesSignatureOverByteRange(int type, string hashalg, string digestOid)
    {
        JObject res = Post("/sign/pdf", new
        {
            serial = Serial, base64pdf = Convert.ToBase64String(Pdf()), hashalg, typesignature = type,
            signaturename = "KySo", textout = "Ký bởi Công ty", base64image = Png, pagesign = 1,
            xpoint = 100, ypoint = 500, width = 240, height = 90
        });
        Assert.True((bool)res["ok"], (string)res["message"]);
        byte[] signed = Convert.FromBase64String((string)res["signed"]);
        Assert.Equal(digestOid, VerifyPdf(signed).SignerInfos[0].DigestAlgorithm.Value);
        string text = Encoding.GetEncoding("ISO-8859-1").GetString(signed);
        Assert.Contains("/T(KySo)", text.Replace(" ", ""));
        // Type 0 must give a zero-size /Rect. The others use x and y with width and height added:
        // 100+240=340 and 500+90=590, compared with spaces removed.
        Assert.Contains(type == 0 ? "/Rect[0000]" : "/Rect[100500340590]", text.Replace(" ", ""));
    }

    [Fact]
    public void SignPdfErrorsAndRebuiltPdf()
    {
        string pdf = Convert.ToBase64String(Pdf());
        // MD5 is refused with 400. Image types 2 and 3 without base64image fail with SIGN_FAILED
        // and a Vietnamese message naming the missing field.
        Assert.Equal("INVALID_HASHALG", Error("/sign/pdf", new { serial = Serial, base64pdf = pdf, hashalg = "MD5" }, 400));
        JObject noImage = Post("/sign/pdf", new { serial = Serial, base64pdf = pdf, typesignature = 2 });
        Assert.Equal("SIGN_FAILED", (string)noImage["error"]);
        Assert.Equal("Thiếu base64image (bắt buộc với typesignature 2 hoặc 3)", (string)noImage["message"]);
        Assert.Equal("CERT_EXPIRED", Error("/sign/pdf", new { serial = ExpiredSerial(), base64pdf = pdf }));

        // The PDF with the wrong startxref must still be signed, and its signature must verify.
        JObject rebuilt = Post("/sign/pdf", new { serial = Serial, base64pdf = Convert.ToBase64String(Pdf(broken: true)) });
        VerifyPdf(Convert.FromBase64String((string)rebuilt["signed"]));
    }

    [Fact]
    public void SignPdfHashGivesRsaSignatureOfDigest()
    {
        // The client computes the digest itself, and /sign/pdf/hash must return a bare PKCS#1 RSA
        // signature over it, not a CMS.
        byte[] digest = SHA512.Create().ComputeHash(Encoding.UTF8.GetBytes("pdf"));
        JObject res = Post("/sign/pdf/hash", new { serial = Serial, base64hash = Convert.ToBase64String(digest), hashalg = "sha512" });
        byte[] signature = Convert.FromBase64String((string)res["signed"]);
        Assert.True(StandInCert().GetRSAPublicKey().VerifyHash(digest, signature, HashAlgorithmName.SHA512, RSASignaturePadding.Pkcs1));

        Assert.Equal("INVALID_HASHALG", Error("/sign/pdf/hash", new { serial = Serial, base64hash = "AA==", hashalg = "MD5" }, 400));
        Assert.Equal("BAD_REQUEST", Error("/sign/pdf/hash", new { serial = Serial }, 400));
        Assert.Equal("CERT_EXPIRED", Error("/sign/pdf/hash", new { serial = ExpiredSerial(), base64hash = "AA==" }));
    }
}
