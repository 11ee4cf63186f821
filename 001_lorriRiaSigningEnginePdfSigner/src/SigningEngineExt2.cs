using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using iTextSharp.text.pdf;
using Org.BouncyCastle.X509;


namespace lorriRia.SigningEngine.PdfSigner
{
    /// <summary>
    /// Enumeration of certificate types
    /// </summary>
    public enum CertificateTypes
    {
        /// <summary>
        /// Self-signed certificate.
        /// </summary>
        SelfSigned = 1,
        /// <summary>
        /// Certificate stored in the Windows Certificate Store for the person
        /// who is running the signing engine.
        /// </summary>
        WindowsCertificate,
        /// <summary>
        /// Certificate request from VeriSign
        /// </summary>
        VeriSign
    }


    /// <summary>
    /// Extends PdfSign with PostSignPdf overloads that accept either the
    /// certificate data or the path of a certificate file.
    /// </summary>
    public class PdfSignExt2 : PdfSign
    {
        private DateTime m_signedDateTime;

        /// <summary>
        /// Default public constructor
        /// </summary>
        public PdfSignExt2()
        {
            // Each of the three info structs starts with null strings, not empty ones, because new
            // on a struct leaves every field at its default.
            m_errorMessage = string.Empty;
            m_mismoAuthData = new MismoAuthDataInfo();
            m_propBuildData = new PropBuildDataInfo();
            m_sv = new SVInfo();
        }


        /// <summary>
        /// Post signs an EXTERNAL PDF document, (i.e. added by any party other than PdfSigner
        /// or from another source) or a PDF document already signed by PdfSigner.
        /// PostSignPdf finishes the process of digitally signing the PDF document by embedding the
        /// signed hash created by PrepareSignPdf and passed to the web service by the certificate holder.
        /// The PDF document must contain a signature field that has been reserved
        /// for this process up to '42kB' see constant VISIBLE_SIGNATURE_BYTES.
        /// The signature field must have no signature and not be part of a sig set up by Acrobat.
        /// Example:  Create a document and use 'Prepare Form' command in Acrobat to create
        /// a signature field for external PDF document.
        /// </summary>
        /// <param name="pdfDoc">The current PDF document byte array to be signed.</param>
        /// <param name="certFilePath">The full path of the current digital certificate used to sign the pdf document.</param>
        /// <param name="externalDigest">The digital signature received from the 3rd-party CA.</param>
        /// <param name="hash">The message digest digital hash of the PDF document.</param>
        /// <param name="signatureFieldName">The signature field name housing the digital signature.</param>
        /// <returns>The Post-Signed PDF document byte array.</returns>
        public byte[] PostSignPdf(byte[] pdfDoc, string certFilePath, byte[] externalDigest, byte[] hash,
            string signatureFieldName)
        {
            byte[] certData = null;
            // A missing file leaves certData null and raises nothing here. PostSign then fails
            // while building the certificate and returns null with the reason in m_errorMessage.
            // The byte[] overload throws in that case instead.
            if (File.Exists(certFilePath))
            {
                certData = File.ReadAllBytes(certFilePath);
            }

            byte[] buff = PostSign(pdfDoc, certData, externalDigest, hash, signatureFieldName);
            return buff;
        }

        /// <summary>
        /// Post signs an EXTERNAL PDF document, (i.e. added by any party other than PdfSigner
        /// or from another source) or a PDF document already signed by PdfSigner.
        /// PostSignPdf finishes the process of digitally signing the PDF document by embedding the
        /// signed hash created by PrepareSignPdf and passed to the web service by the certificate holder.
        /// The PDF document must contain a signature field that has been reserved
        /// for this process up to '42kB' see constant VISIBLE_SIGNATURE_BYTES.
        /// The signature field must have no signature and not be part of a sig set up by Acrobat.
        /// Example:  Create a document and use 'Prepare Form' command in Acrobat to create
        /// a signature field for external PDF document.
        /// </summary>
        /// <param name="pdfDoc">The current PDF document byte array to be signed.</param>
        /// <param name="certData">The current digital certificate used to sign the pdf document.</param>
        /// <param name="externalDigest">The digital signature received from the 3rd-party CA.</param>
        /// <param name="hash">The message digest digital hash of the PDF document.</param>
        /// <param name="signatureFieldName">The signature field name housing the digital signature.</param>
        /// <returns>The Post-Signed PDF document byte array.</returns>
        public byte[] PostSignPdf(byte[] pdfDoc, byte[] certData, byte[] externalDigest, byte[] hash,
            string signatureFieldName)
        {
            // Unlike the path overload, a null certificate throws to the caller instead of
            // producing a null return.
            if (certData == null)
            {
                throw new Exception("Invalid certificate data was provided.");
            }

            byte[] buff = PostSign(pdfDoc, certData, externalDigest, hash, signatureFieldName);
            return buff;
        }

        /// <summary>
        /// Post signs an EXTERNAL PDF document, (i.e. added by any party other than PdfSigner
        /// or from another source) or a PDF document already signed by PdfSigner.
        /// PostSignPdf finishes the process of digitally signing the PDF document by embedding the
        /// signed hash created by PrepareSignPdf and passed to the web service by the certificate holder.
        /// The PDF document must contain a signature field that has been reserved
        /// for this process up to '42kB' see constant VISIBLE_SIGNATURE_BYTES.
        /// The signature field must have no signature and not be part of a sig set up by Acrobat.
        /// Example:  Create a document and use 'Prepare Form' command in Acrobat to create
        /// a signature field for external PDF document.
        /// </summary>
        /// <param name="pdfDoc">The current PDF document byte array to be signed.</param>
        /// <param name="certData">The current digital certificate used to sign the pdf document.</param>
        /// <param name="externalDigest">The digital signature received from the 3rd-party CA.</param>
        /// <param name="hash">The message digest digital hash of the PDF document.</param>
        /// <param name="signatureFieldName">The signature field name housing the digital signature.</param>
        /// <returns>The Post-Signed PDF document byte array.</returns>
        private byte[] PostSign(byte[] pdfDoc, byte[] certData, byte[] externalDigest, byte[] hash,
            string signatureFieldName)
        {
            // Declared outside the try so that finally can close it on every path.
            MemoryStream msSigned = null;
            try
            {
                // certificate holder's certificate, which includes the public key.
                System.Security.Cryptography.X509Certificates.X509Certificate certHolder =
                    new System.Security.Cryptography.X509Certificates.X509Certificate(certData);

                // load the certificate chain
                X509CertificateParser cp = new X509CertificateParser();
                // The chain holds only the holder's certificate, converted from the .NET type to
                // BouncyCastle through its DER bytes. No issuer certificates are embedded.
                X509Certificate[] chain = new X509Certificate[] { cp.ReadCertificate(certHolder.GetRawCertData()) };

                // create a signed container
                ModPdfPKCS7 signedContainer = new ModPdfPKCS7(null, chain, null, "SHA1", true);
                // set the digital signature
                signedContainer.SetExternalDigest(externalDigest, null, "RSA");

                // check for TSA credentials.
                if (m_tsa.Server == string.Empty || m_tsa.Server == null || m_tsa.Server == "")
                {
                    signedContainer.TSAServer = string.Empty;
                }
                else
                {
                    signedContainer.TSAServer = m_tsa.Server;
                }

                if (m_tsa.Username == string.Empty || m_tsa.Username == null || m_tsa.Username == "")
                {
                    signedContainer.TSAUsername = string.Empty;
                }
                else
                {
                    signedContainer.TSAUsername = m_tsa.Username;
                }

                if (m_tsa.Password == string.Empty || m_tsa.Password == null || m_tsa.Password == "")
                {
                    signedContainer.TSAPassword = string.Empty;
                }
                else
                {
                    signedContainer.TSAPassword = m_tsa.Password;
                }





                // byte-range 
                IList<PdfObject> byteRange = GetByteRangeAsArray(pdfDoc, signatureFieldName);
                if (byteRange == null)
                {
                    // GetByteRangeAsArray leaves its reason in m_errorMessage, and the catch
                    // copies the same text back, so the message survives.
                    throw new Exception(m_errorMessage);
                }

                // The second ByteRange entry is the offset of the '<' that opens /Contents, so the
                // hex starts one byte later. Example: [0 840 42842 1200] puts '<' at 840 and
                // writes from 841, leaving room for 42000 hex digits, which is a container of at
                // most 21000 bytes. Longer output overwrites the closing '>' and whatever follows
                // it.
                long start = Convert.ToInt64(byteRange[1].ToString());


                // This stays null when pk is null. BinaryWriter.Write then throws, and the method
                // returns null.
                byte[] paddedSignature = null;
                // get signed PKCS7 container content
                byte[] pk = signedContainer.GetEncodedPKCS7();



                // Update SIGNATURE HEX with pk
                string sig = "";
                if (pk != null)
                {
                    // Each byte becomes two hex digits, lowercased afterwards: 0xAB becomes "ab".
                    // sig therefore has twice as many characters as pk has bytes.
                    for (int k = 0; k < pk.Length; ++k)
                        sig += string.Format("{0:X2}", pk[k]);
                    paddedSignature = System.Text.Encoding.ASCII.GetBytes(sig.ToLower());
                }


                // The stream wraps pdfDoc itself, so the write changes the caller's array in place
                // and the PdfReader below sees the signed bytes. ToArray still works after the
                // writer closes the stream.
                msSigned = new MemoryStream(pdfDoc, true);
                BinaryWriter writer = new BinaryWriter(msSigned, Encoding.ASCII);
                writer.BaseStream.Seek(start + 1, SeekOrigin.Begin);
                writer.Write(paddedSignature);
                writer.Close();







                PdfReader pdfContents = new PdfReader(pdfDoc);
                AcroFields af = pdfContents.AcroFields;
                PdfDictionary v = af.GetSignatureDictionary(signatureFieldName);
                // A field with no signature dictionary, or with no /M entry, fails here and ends
                // in the catch.
                PdfString sdt = (PdfString)v.Get(PdfName.M);
                string st = string.Empty;
                st = sdt.ToString();
                DateTime signedDT = GetSignedDate(st);

                //Get signature information.
                GetDictionaryValues(v, signedDT);

                // Contents keeps the hex text and PKCS7SHA1 keeps the raw bytes of the same
                // container.
                m_signature.Contents = sig;
                m_signature.PKCS7SHA1 = pk;

                return msSigned.ToArray();
            }
            catch (Exception ex)
            {
                // Every failure surfaces as a null return with the reason in m_errorMessage, so
                // callers must check for null.
                m_errorMessage = ex.Message;
                return null;
            }
            finally
            {
                // On success the writer has already closed the stream, and closing it again has no
                // effect.
                if (msSigned != null)
                    msSigned.Close();
            }
        }
    }
}
