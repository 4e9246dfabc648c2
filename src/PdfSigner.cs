/*
 * Signs PDFs with an X509Certificate2's private key, either by embedding a CMS signature in the
 * whole document through iTextSharp or by signing a digest the caller has already computed. Sign
 * decodes the base64 PDF, normalises the hash name and calls SignPdfBytes, which builds the
 * signature field and its appearance and hands the cryptography to DotNetExternalSignature.
 * SignHash skips iTextSharp and signs the digest directly with RSA or ECDSA. Both entry points
 * catch every exception and return a failed result object instead of throwing. IsValidHashAlg and
 * NormalizeHashAlg share one rule: a blank name means SHA-256.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Reflection;
using iTextSharp.text;
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.security;
using Org.BouncyCastle.X509;

/// <summary>
/// Ký số PDF cục bộ (token/certificate) — hỗ trợ SHA-1, SHA-256 và SHA-512.
/// </summary>
public static class PdfSigner
{
    /// <summary>
    /// Matched case-insensitively after trimming, so " sha512 " is accepted.
    /// </summary>
    private static readonly string[] HashAlgs = { "SHA1", "SHA256", "SHA512" };

    /// <summary>
    /// Bridges iTextSharp to .NET key objects; iTextSharp passes the bytes to be signed to Sign,
    /// which hashes them itself through SignData.
    /// </summary>
    private sealed class DotNetExternalSignature : IExternalSignature
    {
        private readonly X509Certificate2 _cert;
        private readonly string _digestAlgorithm;
        private readonly HashAlgorithmName _hashAlgorithmName;

        public DotNetExternalSignature(X509Certificate2 cert, string hashAlg)
        {
            this._cert = cert;
            // Any name other than SHA1 or SHA512 maps to SHA-256 in both mappers; "sha384", for
            // example, becomes "SHA384" and then SHA-256.
            var normalized = PdfSigner.NormalizeHashAlg(hashAlg);
            this._digestAlgorithm = PdfSigner.MapDigestAlgorithm(normalized);
            this._hashAlgorithmName = PdfSigner.MapHashAlgorithmName(normalized);
        }

        public string GetHashAlgorithm()
        {
            return this._digestAlgorithm;
        }

        public string GetEncryptionAlgorithm()
        {
            // An RSA key is looked for first; ECDSA is reported only when there is none and an EC
            // private key is reachable. Otherwise the signer assumes RSA. Both key objects are
            // disposed once looked at.
            using (RSA rsa = this._cert.GetRSAPrivateKey())
            using (ECDsa ecdsa = rsa == null ? this._cert.GetECDsaPrivateKey() : null)
            {
                if (ecdsa != null)
                {
                    return "ECDSA";
                }
            }
            return "RSA";
        }

        /// <summary>
        /// RSA is tried first with PKCS#1 v1.5 padding, then ECDSA. With neither key the exception
        /// thrown here is caught in Sign and returned as the failure Description.
        /// </summary>
        public byte[] Sign(byte[] message)
        {
            using (RSA rsa = this._cert.GetRSAPrivateKey())
            {
                if (rsa != null)
                {
                    return rsa.SignData(message, this._hashAlgorithmName, RSASignaturePadding.Pkcs1);
                }
            }
            using (ECDsa ecdsa = this._cert.GetECDsaPrivateKey())
            {
                if (ecdsa != null)
                {
                    // SignData gives r||s; CMS takes the DER SEQUENCE of the two integers.
                    byte[] rs = ecdsa.SignData(message, this._hashAlgorithmName);
                    // A P-256 key gives 64 bytes, split into two 32-byte halves; the sign argument
                    // 1 reads each half as an unsigned big-endian integer.
                    int half = rs.Length / 2;
                    return new Org.BouncyCastle.Asn1.DerSequence(
                        new Org.BouncyCastle.Asn1.DerInteger(new Org.BouncyCastle.Math.BigInteger(1, rs, 0, half)),
                        new Org.BouncyCastle.Asn1.DerInteger(new Org.BouncyCastle.Math.BigInteger(1, rs, half, half))).GetDerEncoded();
                }
            }
            throw new InvalidOperationException("Không truy cập được private key. Kiểm tra USB token đã cắm và PIN (nếu có).");
        }
    }

    /// <summary>
    /// A blank name is valid because NormalizeHashAlg turns it into SHA256.
    /// </summary>
    public static bool IsValidHashAlg(string hashalg)
    {
        if (string.IsNullOrWhiteSpace(hashalg))
        {
            return true;
        }
        foreach (string h in HashAlgs)
        {
            if (h.Equals(hashalg.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Only trims and upper-cases; checking against the allowed names is left to IsValidHashAlg.
    /// </summary>
    public static string NormalizeHashAlg(string hashalg)
    {
        if (string.IsNullOrWhiteSpace(hashalg))
        {
            return "SHA256";
        }
        return hashalg.Trim().ToUpperInvariant();
    }

    public static PdfSignResult Sign(PdfSignOptions options, X509Certificate2 cert)
    {
        if (options == null || cert == null)
        {
            return Fail(null, "Thiếu options hoặc certificate");
        }
        try
        {
            // Bad base64 throws here and ends in the outer catch as a failed result carrying the
            // exception message.
            byte[] pdfBytes = Convert.FromBase64String(StripDataUrlPrefix(options.base64pdf));
            string hashAlg = NormalizeHashAlg(options.hashalg);
            // A missing typesignature means 0, an invisible signature.
            int typeSignature = options.typesignature ?? 0;
            string fieldName = string.IsNullOrWhiteSpace(options.signaturename) ? "Signature1" : options.signaturename.Trim();
            try
            {
                return SignPdfBytes(pdfBytes, cert, hashAlg, typeSignature, fieldName, options, true);
            }
            catch (DocumentException ex)
            {
                // Only a DocumentException whose message mentions "Append mode" triggers a second
                // attempt, which rewrites the whole file; any other exception reaches the outer
                // catch. Each attempt opens a new reader over the same bytes.
                if (ex.Message == null || ex.Message.IndexOf("Append mode", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    throw;
                }
                return SignPdfBytes(pdfBytes, cert, hashAlg, typeSignature, fieldName, options, false);
            }
        }
        catch (Exception ex)
        {
            return Fail(null, ex.Message);
        }
    }

    private static PdfSignResult SignPdfBytes(byte[] pdfBytes, X509Certificate2 cert, string hashAlg, int typeSignature, string fieldName, PdfSignOptions options, bool append)
    {
        using (PdfReader reader = new PdfReader(pdfBytes))
        {
            using (MemoryStream outFs = new MemoryStream())
            {
                // When the reader reports the file as rebuilt, no incremental update is appended;
                // the whole document is rewritten instead.
                if (append && IsPdfRebuilt(reader))
                {
                    append = false;
                }
                // '\0' keeps the source PDF version, and a null temp-file path keeps the whole
                // signing in memory.
                PdfStamper stamper = PdfStamper.CreateSignature(reader, outFs, '\0', null, append);
                PdfSignatureAppearance appearance = stamper.SignatureAppearance;
                var certParser = new X509CertificateParser();
                // iTextSharp works with BouncyCastle certificates, so the .NET certificate is
                // re-parsed from its DER bytes.
                var bcCert = certParser.ReadCertificate(cert.RawData);
                appearance.Certificate = bcCert;
                appearance.Reason = "Digital Signature";
                appearance.Location = Environment.MachineName;

                // Out-of-range pages fall back to page 1: pagesign 5 on a 3-page file, or 0, gives
                // page 1.
                int page = options.pagesign ?? 1;
                if (page < 1 || page > reader.NumberOfPages)
                {
                    page = 1;
                }

                if (typeSignature == 0)
                {
                    // A zero-size rectangle makes a signature field that shows nothing on the
                    // page.
                    appearance.SetVisibleSignature(new Rectangle(0f, 0f, 0f, 0f), page, fieldName);
                }
                else
                {
                    float x = options.xpoint ?? 0;
                    float y = options.ypoint ?? 0;
                    float w = options.width ?? 200;
                    float h = options.height ?? 80;
                    // PDF coordinates start at the page's bottom-left. With x=100, y=50 and the
                    // default size the box runs from (100,50) to (300,130).
                    Rectangle rect = new Rectangle(x, y, x + w, y + h);
                    appearance.SetVisibleSignature(rect, page, fieldName);
                    ApplyAppearance(appearance, typeSignature, options.textout, options.base64image);
                }

                IExternalSignature externalSignature = new DotNetExternalSignature(cert, hashAlg);
                // The chain holds only the signer's certificate; no intermediate certificates are
                // embedded.
                var chain = new List<Org.BouncyCastle.X509.X509Certificate> { bcCert };

                // No CRL, OCSP or timestamp client is passed, and an estimated size of 0 leaves
                // iTextSharp to pick its own reserve.
                MakeSignature.SignDetached(
                    appearance,
                    externalSignature,
                    chain,
                    null,
                    null,
                    null,
                    0,
                    CryptoStandard.CMS);

                // SignDetached has finished and closed the stamper, so outFs now holds the
                // complete signed file; ToArray still works on a closed MemoryStream.
                return new PdfSignResult
                {
                    Success = true,
                    Base64Signed = Convert.ToBase64String(outFs.ToArray()),
                    Status = 1000,
                    Description = "Ký số PDF thành công",
                    Error = 0
                };
            }
        }
    }

    /// <summary>
    /// Reads iTextSharp's non-public "rebuilt" flag through reflection. If the field is missing or
    /// cannot be read, the result is false and append mode is kept.
    /// </summary>
    private static bool IsPdfRebuilt(PdfReader reader)
    {
        try
        {
            FieldInfo field = typeof(PdfReader).GetField("rebuilt", BindingFlags.Instance | BindingFlags.NonPublic);
            if (field != null)
            {
                return (bool)field.GetValue(reader);
            }
        }
        catch
        {
        }
        return false;
    }

    /// <summary>
    /// Signs the supplied digest as it is, without hashing it again. The hash name tells RSA which
    /// digest type the bytes are; ECDSA does not use it.
    /// </summary>
    public static PdfHashSignResult SignHash(PdfHashSignOptions options, X509Certificate2 cert)
    {
        if (options == null || cert == null || string.IsNullOrWhiteSpace(options.base64hash))
        {
            return HashFail(null, "Thiếu base64hash hoặc certificate");
        }
        try
        {
            byte[] digest = Convert.FromBase64String(StripDataUrlPrefix(options.base64hash));
            string hashAlg = NormalizeHashAlg(options.hashalg);
            HashAlgorithmName hashName = MapHashAlgorithmName(hashAlg);
            byte[] signature;
            using (RSA rsa = cert.GetRSAPrivateKey())
            {
                if (rsa != null)
                {
                    signature = rsa.SignHash(digest, hashName, RSASignaturePadding.Pkcs1);
                }
                else
                {
                    using (ECDsa ecdsa = cert.GetECDsaPrivateKey())
                    {
                        if (ecdsa == null)
                        {
                            return HashFail(null, "Không truy cập được private key (RSA/ECDSA)");
                        }
                        // ECDsa.SignHash returns r and s side by side, not the DER sequence built
                        // in DotNetExternalSignature.Sign.
                        signature = ecdsa.SignHash(digest);
                    }
                }
            }
            return new PdfHashSignResult
            {
                Success = true,
                Base64Signature = Convert.ToBase64String(signature),
                Status = 1000,
                Description = "Ký hash PDF thành công",
                Error = 0
            };
        }
        catch (Exception ex)
        {
            return HashFail(null, ex.Message);
        }
    }

    /// <summary>
    /// Only modes 1 to 3 change the appearance; any other non-zero value keeps iTextSharp's default
    /// text for the visible box.
    /// </summary>
    private static void ApplyAppearance(PdfSignatureAppearance appearance, int typeSignature, string textout, string base64image)
    {
        switch (typeSignature)
        {
            case 1:
                appearance.Layer2Text = textout ?? string.Empty;
                appearance.SignatureRenderingMode = PdfSignatureAppearance.RenderingMode.DESCRIPTION;
                break;
            case 2:
                appearance.SignatureGraphic = LoadImage(base64image);
                appearance.SignatureRenderingMode = PdfSignatureAppearance.RenderingMode.GRAPHIC;
                break;
            case 3:
                appearance.SignatureGraphic = LoadImage(base64image);
                appearance.Layer2Text = textout ?? string.Empty;
                appearance.SignatureRenderingMode = PdfSignatureAppearance.RenderingMode.GRAPHIC_AND_DESCRIPTION;
                break;
        }
    }

    /// <summary>
    /// Called only for modes 2 and 3; its exception reaches Sign's catch and becomes the failure
    /// Description.
    /// </summary>
    private static Image LoadImage(string base64image)
    {
        if (string.IsNullOrWhiteSpace(base64image))
        {
            throw new InvalidOperationException("Thiếu base64image (bắt buộc với typesignature 2 hoặc 3)");
        }
        byte[] imageBytes = Convert.FromBase64String(StripDataUrlPrefix(base64image));
        return Image.GetInstance(imageBytes);
    }

    /// <summary>
    /// For "data:application/pdf;base64,JVBE" it returns "JVBE". Base64 never contains a comma, so
    /// a string without one is returned unchanged, and null or empty input is passed through as is.
    /// </summary>
    private static string StripDataUrlPrefix(string base64)
    {
        if (string.IsNullOrEmpty(base64))
        {
            return base64;
        }
        int idx = base64.IndexOf(',');
        return idx < 0 ? base64 : base64.Substring(idx + 1);
    }

    /// <summary>
    /// iTextSharp's digest names use the hyphenated form; unknown names fall to SHA-256, as in
    /// MapHashAlgorithmName.
    /// </summary>
    private static string MapDigestAlgorithm(string hashAlg)
    {
        switch (hashAlg)
        {
            case "SHA1":
                return "SHA-1";
            case "SHA512":
                return "SHA-512";
            default:
                return "SHA-256";
        }
    }

    private static HashAlgorithmName MapHashAlgorithmName(string hashAlg)
    {
        switch (hashAlg)
        {
            case "SHA1":
                return HashAlgorithmName.SHA1;
            case "SHA512":
                return HashAlgorithmName.SHA512;
            default:
                return HashAlgorithmName.SHA256;
        }
    }

    /// <summary>
    /// Every call shown here passes a null errorCode; Description falls back to a generic text when
    /// message is null.
    /// </summary>
    private static PdfSignResult Fail(string errorCode, string message)
    {
        return new PdfSignResult
        {
            Success = false,
            ErrorCode = errorCode,
            Status = 0,
            Description = message ?? "Ký số PDF thất bại",
            Error = 1
        };
    }

    private static PdfHashSignResult HashFail(string errorCode, string message)
    {
        return new PdfHashSignResult
        {
            Success = false,
            ErrorCode = errorCode,
            Status = 0,
            Description = message ?? "Ký hash PDF thất bại",
            Error = 1
        };
    }
}
