// Stand-in for iTextSharp 5.x (not served by NuGet here). It declares only the iTextSharp types
// and members that src/PdfSigner.cs calls, with their 5.x shapes, and hands the PDF work on to
// the served package iTextSharp.LGPLv2.Core, referenced through the extern alias "lgpl".
extern alias lgpl;

using System;
using System.Collections.Generic;
using System.IO;
using Org.BouncyCastle.X509;
using L = lgpl::iTextSharp.text;
using LPdf = lgpl::iTextSharp.text.pdf;
using LSec = lgpl::iTextSharp.text.pdf.security;

namespace iTextSharp.text
{
    public class DocumentException : Exception
    {
        public DocumentException(string message, Exception innerException) : base(message, innerException) { }
    }

    public class Rectangle
    {
        internal readonly L.Rectangle Inner;

        public Rectangle(float llx, float lly, float urx, float ury)
        {
            Inner = new L.Rectangle(llx, lly, urx, ury);
        }
    }

    public class Image
    {
        internal readonly L.Image Inner;

        private Image(L.Image inner)
        {
            Inner = inner;
        }

        public static Image GetInstance(byte[] imgb)
        {
            return new Image(L.Image.GetInstance(imgb));
        }
    }
}

namespace iTextSharp.text.pdf
{
    public class PdfReader : IDisposable
    {
        internal readonly LPdf.PdfReader Inner;
        // Read by name through reflection, as in 5.x: true when the cross-reference was rebuilt.
        private readonly bool rebuilt;

        public PdfReader(byte[] pdfIn)
        {
            Inner = new LPdf.PdfReader(pdfIn);
            rebuilt = Inner.IsRebuilt();
        }

        public int NumberOfPages
        {
            get { return Inner.NumberOfPages; }
        }

        public void Dispose()
        {
            Inner.Dispose();
        }
    }

    public class PdfStamper
    {
        public PdfSignatureAppearance SignatureAppearance { get; private set; }

        public static PdfStamper CreateSignature(PdfReader reader, Stream os, char pdfVersion, string tempFile, bool append)
        {
            try
            {
                LPdf.PdfStamper inner = LPdf.PdfStamper.CreateSignature(reader.Inner, os, pdfVersion, tempFile, append);
                return new PdfStamper { SignatureAppearance = new PdfSignatureAppearance(inner.SignatureAppearance) };
            }
            catch (L.DocumentException ex)
            {
                // 5.x reports "Append mode requires a document without errors…" as its own type.
                throw new iTextSharp.text.DocumentException(ex.Message, ex);
            }
        }
    }

    public class PdfSignatureAppearance
    {
        public enum RenderingMode { DESCRIPTION, GRAPHIC, GRAPHIC_AND_DESCRIPTION }

        internal readonly LPdf.PdfSignatureAppearance Inner;

        internal PdfSignatureAppearance(LPdf.PdfSignatureAppearance inner)
        {
            Inner = inner;
            // 5.x draws only the layers n2 and n4 by default.
            Inner.Acro6Layers = true;
        }

        // The package takes the signing certificate from the chain given to SignDetached.
        public X509Certificate Certificate { get; set; }
        public Image SignatureGraphic { get; set; }
        public RenderingMode SignatureRenderingMode { get; set; }

        public string Reason
        {
            get { return Inner.Reason; }
            set { Inner.Reason = value; }
        }

        public string Location
        {
            get { return Inner.Location; }
            set { Inner.Location = value; }
        }

        public string Layer2Text
        {
            get { return Inner.Layer2Text; }
            set { Inner.Layer2Text = value; }
        }

        public void SetVisibleSignature(iTextSharp.text.Rectangle pageRect, int page, string fieldName)
        {
            Inner.SetVisibleSignature(pageRect.Inner, page, fieldName);
        }

        /// <summary>Maps the 5.x rendering mode onto the package's appearance before signing.</summary>
        internal void ApplyRenderingMode()
        {
            switch (SignatureRenderingMode)
            {
                case RenderingMode.GRAPHIC:
                    // The package has no image-only mode: the image fills layer 2, keeping its
                    // proportions, under an empty description.
                    Inner.Image = SignatureGraphic.Inner;
                    Inner.ImageScale = -1;
                    Inner.Layer2Text = "";
                    break;
                case RenderingMode.GRAPHIC_AND_DESCRIPTION:
                    Inner.SignatureGraphic = SignatureGraphic.Inner;
                    Inner.Render = LPdf.PdfSignatureAppearance.SignatureRender.GraphicAndDescription;
                    break;
                default:
                    Inner.Render = LPdf.PdfSignatureAppearance.SignatureRender.Description;
                    break;
            }
        }
    }
}

namespace iTextSharp.text.pdf.security
{
    public enum CryptoStandard { CMS }

    public interface IExternalSignature
    {
        string GetHashAlgorithm();
        string GetEncryptionAlgorithm();
        byte[] Sign(byte[] message);
    }

    public static class MakeSignature
    {
        private sealed class ExternalSignature : LSec.IExternalSignature
        {
            private readonly IExternalSignature _signature;

            public ExternalSignature(IExternalSignature signature)
            {
                _signature = signature;
            }

            public string GetHashAlgorithm() { return _signature.GetHashAlgorithm(); }
            public string GetEncryptionAlgorithm() { return _signature.GetEncryptionAlgorithm(); }
            public byte[] Sign(byte[] message) { return _signature.Sign(message); }
        }

        /// <summary>
        /// Signs with a detached CMS over the byte range and closes the stamper. CRL, OCSP and
        /// timestamp clients are not carried over: the package's own types stand behind them.
        /// </summary>
        public static void SignDetached(PdfSignatureAppearance sap, IExternalSignature externalSignature,
            ICollection<X509Certificate> chain, ICollection<object> crlList, object ocspClient, object tsaClient,
            int estimatedSize, CryptoStandard sigtype)
        {
            sap.ApplyRenderingMode();
            LSec.MakeSignature.SignDetached(sap.Inner, new ExternalSignature(externalSignature), chain,
                null, null, null, estimatedSize, LSec.CryptoStandard.Cms);
        }
    }
}
