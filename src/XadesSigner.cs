using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;

/// <summary>
/// Ký XML theo XAdES-BES (ETSI TS 101 903).
///
/// QualifyingProperties (SignedProperties + SigningCertificate…) được nhúng vào thẻ ds:Object
/// của SignedXml và tham chiếu qua Type="http://uri.etsi.org/01903#SignedProperties".
///
/// Doc gốc được tách riêng (CloneNode) trước khi gắn <ds:Signature> vào.
///
/// <see cref="Sign"/>: luôn <c>AppendChild(ImportNode(...))</c> và verify ngay — fail thì trả về sentinel,
/// không bao giờ giao chữ ký không verify được.
/// </summary>
public static class XadesSigner
{
    public const string XadesNamespace = "http://uri.etsi.org/01903/v1.3.2#";
    public const string SignedPropertiesType = "http://uri.etsi.org/01903#SignedProperties";
    private const string DsNamespace = "http://www.w3.org/2000/09/xmldsig#";
    private const string Sha256Digest = "http://www.w3.org/2001/04/xmlenc#sha256";
    private const string RsaSha256 = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";

    /// <summary>Signature sinh ra nhưng verify tại chỗ thất bại (không trả base64).</summary>
    public const string ErrVerifyFailed = "XADES_VERIFY_FAILED";

    public static string Sign(XmlDocument xmlDoc, X509Certificate2 cert,
                              XmlElement dataNode, XmlElement signNode, string dataId)
    {
        // Ids derive from dataId. For dataId "D1" they are "SIG-D1", "SignedProps-SIG-D1" and
        // "Obj-SIG-D1". Two signatures over the same dataId in one document would share Ids.
        string sigId = "SIG-" + dataId;
        string signedPropsId = "SignedProps-" + sigId;
        string objectId = "Obj-" + sigId;

        // QualifyingProperties — dựng trong doc riêng.
        XmlDocument qpDoc = new XmlDocument();
        // Whitespace nodes are kept as built, so the SignedProperties that get digested match the
        // ones serialized into the result.
        qpDoc.PreserveWhitespace = true;
        XmlElement qualProps = BuildQualifyingProperties(qpDoc, cert, sigId, signedPropsId, NowGmt7());
        qpDoc.AppendChild(qualProps);

        // Clone TRƯỚC khi gắn <ds:Signature> vào.
        XmlDocument workingDoc = (XmlDocument)xmlDoc.CloneNode(true);
        workingDoc.PreserveWhitespace = true;

        // Finds signNode's counterpart in the clone by its child-index path. It returns null when
        // the clone's structure differs, and Sign then returns null with no signature.
        XmlElement workingSignNode = FindSameNode(workingDoc, signNode);
        if (workingSignNode == null) return null;

        XmlElement sigEl = workingDoc.CreateElement("Signature", DsNamespace);
        sigEl.SetAttribute("Id", sigId);

        XmlElement dsObject = workingDoc.CreateElement("Object", DsNamespace);
        dsObject.SetAttribute("Id", objectId);
        dsObject.AppendChild(workingDoc.ImportNode(qualProps, true));
        sigEl.AppendChild(dsObject);

        // Placing the Signature in the clone gives SignedProperties a document context for
        // FindById. xmlDoc itself stays untouched until signing succeeds.
        workingSignNode.AppendChild(sigEl);

        XmlElement signedProps = FindById(sigEl, signedPropsId);
        if (signedProps == null) return null;

        // Only RSA keys are handled. A certificate with no RSA private key makes Sign return null.
        RSA rsaKey = cert.GetRSAPrivateKey();
        if (rsaKey == null) return null;

        // SignedXml works over the caller's xmlDoc, but SignedProperties exists only in the clone.
        // ExternalIdElement lets "#SignedProps-…" resolve to that element.
        XadesSignedXml signedXml = new XadesSignedXml(xmlDoc);
        signedXml.ExternalIdElement = signedProps;
        signedXml.ExternalId = signedPropsId;
        signedXml.SigningKey = rsaKey;
        signedXml.SignedInfo.SignatureMethod = RsaSha256;
        signedXml.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigCanonicalizationUrl;
        signedXml.Signature.Id = sigId;

        // ds:Object chứa QualifyingProperties
        DataObject dataObject = new DataObject();
        dataObject.Id = objectId;
        // The Object content comes from qpDoc, the same tree whose copy sits in the clone, so the
        // digested SignedProperties match the embedded ones.
        dataObject.Data = qpDoc.ChildNodes;
        signedXml.AddObject(dataObject);

        // Tham chiếu 1: data element (enveloped transform)
        Reference dataRef = new Reference();
        dataRef.Uri = "#" + dataId;
        dataRef.DigestMethod = Sha256Digest;
        // Drops the enclosing ds:Signature from the data digest, so appending the signature inside
        // the signed element does not change that digest.
        dataRef.AddTransform(new XmlDsigEnvelopedSignatureTransform());
        signedXml.AddReference(dataRef);

        // Tham chiếu 2: SignedProperties (Type giúp bên nhận nhận diện XAdES)
        Reference spRef = new Reference();
        spRef.Uri = "#" + signedPropsId;
        spRef.Type = SignedPropertiesType;
        spRef.DigestMethod = Sha256Digest;
        // Inclusive C14N: the SignedProperties digest depends on the namespaces in scope,
        // including the explicit xmlns:ds.
        spRef.AddTransform(new XmlDsigC14NTransform());
        signedXml.AddReference(spRef);

        // KeyInfo
        KeyInfo keyInfo = new KeyInfo();
        KeyInfoX509Data keyData = new KeyInfoX509Data(cert);
        keyData.AddSubjectName(cert.Subject);
        keyInfo.AddClause(keyData);
        signedXml.KeyInfo = keyInfo;

        try
        {
            signedXml.ComputeSignature();
        }
        finally
        {
            // The key is disposed even when ComputeSignature throws. The exception still reaches
            // the caller.
            rsaKey.Dispose();
        }

        // From here the signature is added to xmlDoc itself; it is taken out again if the later
        // verify fails.
        XmlElement computedSigEl = signedXml.GetXml();

        // KHÔNG dùng signNode.InnerXml = computedSigEl.GetXml().OuterXml —
        // serialize→parse lại làm SignedProperties lồng (ds:Object > ds:Object) biến mất.
        XmlNode appendedSig = signNode.AppendChild(xmlDoc.ImportNode(computedSigEl, true));

        // Verify tại chỗ: doc này (InnerXml serialize lại từ xmlDoc) đúng thứ bên nhận sẽ nhận.
        string resultXml = xmlDoc.InnerXml;
        // The check runs on the serialized string, after a reparse, just as a receiver would load
        // it. A failure returns the sentinel, not base64.
        if (!Verify(resultXml, sigId, cert))
        {
            signNode.RemoveChild(appendedSig);
            return ErrVerifyFailed;
        }

        // Result is base64 of the UTF-8 bytes of the whole document, not only the signature.
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(resultXml));
    }

    /// <summary>Verify chữ ký trong doc (giữ nguyên whitespace).</summary>
    public static bool Verify(string xml, string sigId, X509Certificate2 cert)
    {
        try
        {
            XmlDocument doc = new XmlDocument();
            doc.PreserveWhitespace = true;
            doc.LoadXml(xml);

            XmlElement sigEl = null;
            foreach (XmlNode n in doc.GetElementsByTagName("Signature", DsNamespace))
            {
                XmlElement el = n as XmlElement;
                // Picks this signature by Id, so other ds:Signature elements in the document are
                // ignored.
                if (el != null && el.GetAttribute("Id") == sigId) { sigEl = el; break; }
            }
            if (sigEl == null) return false;

            XadesSignedXml signedXml = new XadesSignedXml(doc);
            signedXml.LoadXml(sigEl);
            // With a certificate, only the signature value is checked against that key, with no
            // chain or validity check. Without one, the key in KeyInfo is used.
            return cert != null ? signedXml.CheckSignature(cert, true) : signedXml.CheckSignature();
        }
        catch (Exception ex)
        {
            // Any parse or verify exception counts as a failed verify.
            AppLog.Error("XAdES verify lỗi", ex);
            return false;
        }
    }

    /// <summary>
    /// SignedSignatureProperties: SigningTime + SigningCertificate.
    /// SigningTime là giờ GMT+7.
    ///
    /// Dựng trên doc RIÊNG (qpDoc) rồi mới gắn vào SignedXml qua DataObject.Data.
    /// </summary>
    private static XmlElement BuildQualifyingProperties(XmlDocument d,
        X509Certificate2 cert, string sigId, string signedPropsId, string signingTime)
    {
        XmlElement qualPropsEl = X(d, "QualifyingProperties");
        // Declares the ds prefix on QualifyingProperties so the ds children serialize with the
        // same namespace context wherever the element is placed.
        qualPropsEl.SetAttribute("xmlns:ds", DsNamespace);
        qualPropsEl.SetAttribute("Target", "#" + sigId);

        XmlElement signedPropsEl = X(d, "SignedProperties");
        signedPropsEl.SetAttribute("Id", signedPropsId);
        qualPropsEl.AppendChild(signedPropsEl);

        XmlElement signedSigProps = X(d, "SignedSignatureProperties");
        signedPropsEl.AppendChild(signedSigProps);

        XmlElement signingTimeEl = X(d, "SigningTime");
        signingTimeEl.InnerText = signingTime;
        signedSigProps.AppendChild(signingTimeEl);

        XmlElement sigCert = X(d, "SigningCertificate");
        XmlElement certEl = X(d, "Cert");

        XmlElement certDigest = X(d, "CertDigest");
        XmlElement digestMethod = Ds(d, "DigestMethod");
        digestMethod.SetAttribute("Algorithm", Sha256Digest);
        XmlElement digestValue = Ds(d, "DigestValue");
        // CertDigest is SHA-256 over the DER bytes of the certificate.
        using (SHA256 sha = SHA256.Create())
            digestValue.InnerText = Convert.ToBase64String(sha.ComputeHash(cert.RawData));
        certDigest.AppendChild(digestMethod);
        certDigest.AppendChild(digestValue);

        XmlElement issuerSerial = X(d, "IssuerSerial");
        XmlElement issuerName = Ds(d, "X509IssuerName");
        issuerName.InnerText = cert.Issuer;
        XmlElement serialNumber = Ds(d, "X509SerialNumber");
        // XAdES wants the serial in decimal, while X509Certificate2 gives hex.
        serialNumber.InnerText = SerialToDecimal(cert.SerialNumber);
        issuerSerial.AppendChild(issuerName);
        issuerSerial.AppendChild(serialNumber);

        certEl.AppendChild(certDigest);
        certEl.AppendChild(issuerSerial);
        sigCert.AppendChild(certEl);
        signedSigProps.AppendChild(sigCert);

        return qualPropsEl;
    }

    /// <summary>
    /// Every XAdES element uses the "xades" prefix and the v1.3.2 namespace.
    /// </summary>
    private static XmlElement X(XmlDocument d, string name)
    {
        return d.CreateElement("xades", name, XadesNamespace);
    }

    private static XmlElement Ds(XmlDocument d, string name)
    {
        return d.CreateElement("ds", name, DsNamespace);
    }

    /// <summary>Timestamp GMT+7 cho xades:SigningTime, định dạng xml:datetime.</summary>
    internal static string NowGmt7()
    {
        // UtcNow + 7 (GMT+7 cố định)
        return DateTime.UtcNow.AddHours(7).ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture);
    }

    /// <summary>Serial X.509 ở dạng số thập phân không âm (X509SerialNumber của XAdES).</summary>
    public static string SerialToDecimal(string hexSerial)
    {
        // The leading "0" keeps the value non-negative. Hex "80" alone parses as -128, while "080"
        // parses as 128.
        return BigInteger.Parse("0" + hexSerial, NumberStyles.HexNumber, CultureInfo.InvariantCulture)
                         .ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>Tìm node tương ứng (cùng vị trí) trong doc clone từ gốc.</summary>
    private static XmlElement FindSameNode(XmlDocument clone, XmlNode original)
    {
        // Builds the path as sibling indexes from the root down. [0,2] means the first child of
        // the document, then that child's third child.
        List<int> path = new List<int>();
        XmlNode cur = original;
        while (cur != null && cur.NodeType != XmlNodeType.Document)
        {
            int i = 0;
            XmlNode prev = cur.PreviousSibling;
            while (prev != null) { i++; prev = prev.PreviousSibling; }
            path.Insert(0, i);
            cur = cur.ParentNode;
        }

        XmlNode node = clone;
        foreach (int idx in path)
        {
            // A missing index means the clone does not mirror the original, so null is returned.
            if (node == null || idx >= node.ChildNodes.Count) return null;
            node = node.ChildNodes[idx];
        }
        return node as XmlElement;
    }

    private static XmlElement FindById(XmlElement root, string id)
    {
        // The id goes straight into an XPath literal. An id containing an apostrophe would break
        // the expression.
        foreach (XmlNode n in root.SelectNodes(".//*[@Id='" + id + "']"))
            return n as XmlElement;
        return null;
    }

    /// <summary>Trả element SignedProperties đã biết trước cho Id tương ứng; còn lại dùng
    /// cách phân giải Id của SignedXml, rồi tìm theo thuộc tính Id duy nhất.</summary>
    private class XadesSignedXml : SignedXml
    {
        public override XmlElement GetIdElement(XmlDocument document, string idValue)
        {
            // The known SignedProperties element wins, even though it is not in the document being
            // signed.
            if (ExternalIdElement != null && idValue == ExternalId)
                return ExternalIdElement;
            XmlElement basic = base.GetIdElement(document, idValue);
            if (basic != null) return basic;
            // The apostrophe check keeps idValue from breaking the quoted XPath literal.
            if (document != null && idValue != null && idValue.IndexOf('\'') < 0)
            {
                XmlNodeList nodes = document.SelectNodes("//*[@Id='" + idValue + "']");
                // The fallback applies only to a unique Id. Zero matches or duplicates resolve to
                // nothing.
                if (nodes != null && nodes.Count == 1) return nodes[0] as XmlElement;
            }
            return null;
        }

        public XmlElement ExternalIdElement;
        public string ExternalId;

        public XadesSignedXml(XmlDocument doc) : base(doc) { }
    }
}
