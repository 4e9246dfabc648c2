/*
 * Produces digital signatures with a certificate chosen by serial number: CMS signatures over text
 * or raw bytes, enveloped XMLDSig or XAdES-BES signatures on one XML element, and PDF signatures
 * that are handed to PdfSigner. Each entry point first resolves the certificate through
 * CertificateHelper. A missing certificate or private key comes back as null or as a failed
 * result, not as an exception. Expiry comes back as the string "0" or as ErrorCode "0", except in
 * SignDetached, which returns null. On the XML path, base64 input is decoded and SignXml either
 * passes the work to XadesSigner or builds the XMLDSig signature itself, then returns the whole
 * document re-encoded as base64.
 */
using System;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using Newtonsoft.Json;

public class Signer
{
    // Chuẩn ký XML.
    public const string StandardDsig = "DSIG";   // XMLDSig (enveloped)
    public const string StandardXades = "XADES"; // XAdES-BES

    // Ký (hoặc xác nhận) một chuỗi văn bản bằng chứng thư số.
    // payload: chuỗi cần ký.
    // serial:  serial number của chứng thư số.
    // Trả về chuỗi base64 của PKCS#7/CMS signature (nội dung đính kèm), hoặc:
    //   "0"  - chứng thư số đã hết hạn
    //   null - không tìm thấy chứng thư số hoặc không có private key
    public string SignTextOrConfirm(string payload, string serial)
    {
        if (payload == null) return null;

        X509Certificate2 cert = CertificateHelper.LoadCertBySerial(serial);
        if (cert == null) return null;

        DateTime expiry;
        // The expiry string uses the local culture's format. If it does not parse, the expiry
        // check is skipped and signing goes ahead.
        if (DateTime.TryParse(cert.GetExpirationDateString(), out expiry) && expiry < DateTime.Now)
            return "0";

        if (!cert.HasPrivateKey) return null;

        try
        {
            byte[] dataBytes = Encoding.UTF8.GetBytes(payload);
            var content = new ContentInfo(dataBytes);
            // With detached: false the UTF-8 payload is embedded in the CMS message, so the
            // returned base64 carries both the text and its signature.
            var signed = new SignedCms(content, detached: false);

            var signer = new CmsSigner(cert);
            // With silent: false the key provider may show a PIN or consent prompt. Any failure
            // there, cancellation included, lands in the catch and returns null.
            signed.ComputeSignature(signer, silent: false);

            return Convert.ToBase64String(signed.Encode());
        }
        catch
        {
            return null;
        }
    }

    // Ký nhị phân tách rời (PKCS#7 detached).
    public byte[] SignDetached(byte[] content, string serial)
    {
        if (content == null) return null;

        X509Certificate2 cert = CertificateHelper.LoadCertBySerial(serial);
        if (cert == null) return null;

        DateTime expiry;
        // Here an expired certificate yields null, the same value as a missing certificate or key.
        if (DateTime.TryParse(cert.GetExpirationDateString(), out expiry) && expiry < DateTime.Now)
            return null;

        if (!cert.HasPrivateKey) return null;

        try
        {
            var info = new ContentInfo(content);
            // Detached mode keeps the content out of the encoded message, so a verifier must
            // supply the same bytes separately.
            var signed = new SignedCms(info, detached: true);
            var signer = new CmsSigner(cert);
            signed.ComputeSignature(signer, silent: false);
            return signed.Encode();
        }
        catch
        {
            return null;
        }
    }

    public static string NormalizeStandard(string standard)
    {
        // Null or blank input means DSIG. Otherwise case and surrounding spaces are ignored: "
        // xades " gives "XADES", and "CADES" gives null.
        if (string.IsNullOrWhiteSpace(standard)) return StandardDsig;
        var s = standard.Trim().ToUpperInvariant();
        if (s != StandardDsig && s != StandardXades) return null;
        return s;
    }

    // Ký XML - trả về base64(UTF8(XML đã ký)).
    // Chuẩn: mặc định DSIG; đặt "XADES" để ký XAdES-BES.
    public string SignXmlBase64(string xmlBase64, string serial, string xpathData, string xpathSign)
    {
        return SignXmlBase64(xmlBase64, serial, xpathData, xpathSign, StandardDsig);
    }

    public string SignXmlBase64(string xmlBase64, string serial, string xpathData, string xpathSign, string standard)
    {
        if (string.IsNullOrWhiteSpace(xmlBase64)) return null;
        if (string.IsNullOrWhiteSpace(xpathData) || string.IsNullOrWhiteSpace(xpathSign)) return null;

        X509Certificate2 cert;
        // A result of "0" from TryLoadCertForSigning is passed straight through. The PDF methods
        // below map the same value to ErrorCode "0" with CERT_EXPIRED.
        if (CertificateHelper.TryLoadCertForSigning(serial, out cert) == "0") return "0";
        if (cert == null) return null;

        try
        {
            string xmlText = Encoding.UTF8.GetString(Convert.FromBase64String(xmlBase64));
            XmlDocument xmlDoc = new XmlDocument();
            // Whitespace is kept so the bytes that are digested match the document text returned
            // after signing.
            xmlDoc.PreserveWhitespace = true;
            xmlDoc.LoadXml(xmlText);
            return SignXml(xmlDoc, cert, xpathData, xpathSign, standard);
        }
        catch (Exception ex)
        {
            // Invalid base64, malformed XML and signing exceptions all end here with null.
            AppLog.Error("Ký XML lỗi (standard=" + standard + ")", ex);
            return null;
        }
    }

    // Ký PDF.
    public PdfSignResult SignPdfBase64(PdfSignOptions options, string serial)
    {
        if (options == null || string.IsNullOrWhiteSpace(options.base64pdf))
            return new PdfSignResult { Success = false, Description = "Thiếu base64pdf" };

        X509Certificate2 cert;
        if (CertificateHelper.TryLoadCertForSigning(serial, out cert) == "0")
            return new PdfSignResult { Success = false, ErrorCode = "0", Description = "CERT_EXPIRED" };
        if (cert == null)
            return new PdfSignResult { Success = false, Description = "Không tìm thấy cert hoặc thiếu private key (serial=" + serial + ")" };

        return PdfSigner.Sign(options, cert);
    }

    // Ký PDF theo hash.
    public PdfHashSignResult SignPdfHashBase64(PdfHashSignOptions options, string serial)
    {
        if (options == null || string.IsNullOrWhiteSpace(options.base64hash))
            return new PdfHashSignResult { Success = false, Description = "Thiếu base64hash" };

        X509Certificate2 cert;
        if (CertificateHelper.TryLoadCertForSigning(serial, out cert) == "0")
            return new PdfHashSignResult { Success = false, ErrorCode = "0", Description = "CERT_EXPIRED" };
        if (cert == null)
            return new PdfHashSignResult { Success = false, Description = "Không tìm thấy cert hoặc thiếu private key (serial=" + serial + ")" };

        return PdfSigner.SignHash(options, cert);
    }

    public string SignXml(XmlDocument xmlDoc, X509Certificate2 cert, string xpathData, string xpathSign)
    {
        return SignXml(xmlDoc, cert, xpathData, xpathSign, StandardDsig);
    }

    public string SignXml(XmlDocument xmlDoc, X509Certificate2 cert, string xpathData, string xpathSign, string standard)
    {
        if (xmlDoc == null || cert == null) return null;
        if (!cert.HasPrivateKey) return null;
        // Forced here as well, for documents passed in directly rather than through SignXmlBase64.
        xmlDoc.PreserveWhitespace = true;

        var xmlNodeToSign = xmlDoc.SelectSingleNode(xpathData) as XmlElement;

        // XPath failures come back as marker strings, not null, so callers must check for them
        // before treating the result as base64.
        if (xmlNodeToSign == null)
            return "XPATH_DATA_NOT_FOUND";

        string nodeId = xmlNodeToSign.GetAttribute("Id");
        // The reference needs an Id on its target. A missing Id is replaced by "_" plus 32
        // uppercase hex digits; the underscore keeps the value a valid XML name even when the hex
        // would start with a digit.
        if (string.IsNullOrEmpty(nodeId))
        {
            nodeId = "_" + Guid.NewGuid().ToString("N").ToUpperInvariant();
            xmlNodeToSign.SetAttribute("Id", nodeId);
        }

        var signNode = xmlDoc.SelectSingleNode(xpathSign) as XmlElement;
        if (signNode == null)
        {
            // A missing signature container is created from the last XPath step. For example,
            // "/Invoice/Sig" gives element "Sig" under "/Invoice", while "/Sig" (slash at 0) or
            // "Sig" (slash at -1) attaches it to the document element.
            int slash = xpathSign.LastIndexOf('/');
            string name = xpathSign.Substring(slash + 1);
            string parentPath = slash > 0 ? xpathSign.Substring(0, slash) : "";
            XmlElement parent = string.IsNullOrEmpty(parentPath) ? xmlDoc.DocumentElement : xmlDoc.SelectSingleNode(parentPath) as XmlElement;
            if (parent == null)
                return "XPATH_SIGN_PARENT_NOT_FOUND";
            // The new element takes the parent's namespace instead of the empty namespace.
            signNode = xmlDoc.CreateElement(name, parent.NamespaceURI);
            parent.AppendChild(signNode);
        }

        // Any other value, including null returned for an unknown standard, falls through to plain
        // XMLDSig.
        if (NormalizeStandard(standard) == StandardXades)
            return XadesSigner.Sign(xmlDoc, cert, xmlNodeToSign, signNode, nodeId);

        // All Ids are derived from the node Id, so the signature, its object and the
        // SignatureProperty Target point to one another.
        string sigId = "SIG-" + nodeId;
        SignedXml signedXml = new SignedXml(xmlDoc);
        signedXml.SigningKey = cert.PrivateKey;
        signedXml.Signature.Id = sigId;

        XmlDocument docSigProps = new XmlDocument();
        XmlElement elSigProps = docSigProps.CreateElement("SignatureProperties", xmlDoc.NamespaceURI);
        XmlElement elSigProp = docSigProps.CreateElement("SignatureProperty");
        elSigProp.SetAttribute("Target", "#" + sigId);
        XmlNode elSigningTime = docSigProps.CreateNode(XmlNodeType.Element, "", "SigningTime", "");
        // Local time without an offset. It is written into a signed object, so the signature
        // covers the time.
        elSigningTime.InnerText = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
        elSigProp.AppendChild(elSigningTime);
        elSigProps.AppendChild(elSigProp);
        docSigProps.AppendChild(elSigProps);

        // The object wraps the SignatureProperties. The second reference below points to its Id,
        // which makes the signing time part of the signed data.
        DataObject dataObject = new DataObject();
        dataObject.Id = "Obj-" + sigId;
        dataObject.Data = docSigProps.ChildNodes;
        signedXml.AddObject(dataObject);

        Reference dataRef = new Reference();
        dataRef.Uri = "#" + nodeId;
        dataRef.DigestMethod = SignedXml.XmlDsigSHA256Url;
        // The enveloped transform removes the signature itself from the data node's digest. This
        // matters when the signature container sits inside that node.
        dataRef.AddTransform(new XmlDsigEnvelopedSignatureTransform());
        signedXml.AddReference(dataRef);

        Reference objectRef = new Reference();
        objectRef.Uri = "#Obj-" + sigId;
        objectRef.DigestMethod = SignedXml.XmlDsigSHA256Url;
        signedXml.AddReference(objectRef);

        KeyInfo keyInfo = new KeyInfo();
        // KeyInfo carries the full certificate plus its subject name for verifiers.
        KeyInfoX509Data keyInfoData = new KeyInfoX509Data(cert);
        keyInfoData.AddSubjectName(cert.Subject);
        keyInfo.AddClause(keyInfoData);
        signedXml.KeyInfo = keyInfo;

        signedXml.ComputeSignature();
        XmlElement xmlSig = signedXml.GetXml();
        // GetXml returns an element owned by another document, so it must be imported before it
        // can be appended.
        XmlNode xmlSigCopy = xmlDoc.ImportNode(xmlSig, true);
        signNode.AppendChild(xmlSigCopy);
        // The InnerXml of the whole document is returned, not just the signed node.
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(xmlDoc.InnerXml));
    }
}
