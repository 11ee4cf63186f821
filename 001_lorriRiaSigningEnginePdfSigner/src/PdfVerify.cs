/*
 * Checks signatures in a PDF held in memory using iTextSharp: it verifies one named signature
 * field, finds the field signed at a given revision, or reads a signer's name. VerifySignature
 * copies the signing certificate into m_certDetails, loads the inherited signature data once per
 * instance, then checks the PKCS#7 signature and compares the field's revision with the document's
 * total revisions to choose a result. Results stay in instance fields that are read through the
 * properties. On an exception each method stores the message in m_errorMessage and returns a
 * sentinel value. Each method opens its own reader and closes it in its finally block.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace lorriRia.SigningEngine.PdfSigner {
    public class PdfVerify : PdfSign {
        #region Private Variables
        private SignatureVerificationDetails m_signatureVerificationResult;
        private CertificateVerificationDetails m_certificateVerificationResult;

        /// <summary>
        /// Becomes true after the first dictionary read, so later VerifySignature calls on this
        /// instance, even for other fields, keep the first field's signature values. It is set
        /// before the signature is checked, so it stays true even when that signature is invalid.
        /// </summary>
        private bool m_dictionaryExists;
        /// <summary>
        /// Stays null until VerifySignature reaches the certificate step, and each call that gets
        /// that far replaces it.
        /// </summary>
        private CertificateInformation m_certDetails;

        private static int CERT_STORE_PROV_SYSTEM = 0X0000000A;
        private static int CERT_SYSTEM_STORE_LOCAL_MACHINE = 0X00020000;
        #endregion

        #region Constructor

        /// <summary>
        /// Creates empty result objects so the two verification-result properties never return
        /// null. CertificateDetails stays null until a verification call fills it.
        /// </summary>
        public PdfVerify() {
            m_errorMessage = string.Empty;
            m_dictionaryExists = false;
            m_signature = new SignatureInfo();
            m_mismoAuthData = new MismoAuthDataInfo();
            m_propBuildData = new PropBuildDataInfo();
            m_sv = new SVInfo();

            m_signatureVerificationResult = new SignatureVerificationDetails();
            m_certificateVerificationResult = new CertificateVerificationDetails();
        }

        #endregion

        #region Properties

        public SignatureVerificationDetails SignatureVerificationResult {
            get {
                return m_signatureVerificationResult;
            }
        }

        public CertificateVerificationDetails CertificateVerificationResult {
            get {
                return m_certificateVerificationResult;
            }
        }

        public CertificateInformation CertificateDetails {
            get {
                return m_certDetails;
            }
        }

        #endregion

        #region DLL Import

        [DllImport("CRYPT32", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern IntPtr CertOpenStore(int storeProvider, int encodingType, int hcryptProv, int flags, string pvPara);

        [DllImport("CRYPT32", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern IntPtr CertEnumCertificatesInStore(IntPtr storeProvider, IntPtr prevCertContext);

        [DllImport("CRYPT32", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool CertCloseStore(IntPtr storeProvider, Int32 flags);

        #endregion

        #region Methods
        
        
        /// <summary>
        /// Returns -1 on any exception, with the message in m_errorMessage, 1 if the signature is
        /// invalid, 2 if it is valid and covers the latest revision, and 3 if it is valid but the
        /// document was updated after signing. For example, a field signed at revision 2 of 3
        /// returns 3.
        /// </summary>
        public int VerifySignature(byte[] pdfDoc, String signatureFieldName) {
            iTextSharp.text.pdf.PdfReader pdfReader = null;
            try {
                pdfReader = new iTextSharp.text.pdf.PdfReader(pdfDoc);

                iTextSharp.text.pdf.AcroFields acroFields = pdfReader.AcroFields;

                iTextSharp.text.pdf.PdfDictionary dictonary = acroFields.GetSignatureDictionary(signatureFieldName);

                iTextSharp.text.pdf.PdfPkcs7 pkcs7 = acroFields.VerifySignature(signatureFieldName);

                // Rebuilds the iTextSharp signing certificate as a .NET X509Certificate2 from its
                // encoded bytes, so the property values below come from the standard .NET
                // certificate API.
                X509Certificate2 x509Cert = new X509Certificate2(pkcs7.SigningCertificate.GetEncoded());
                GetCertificateDetailsFromCertificate(x509Cert);

                // Certificate and dictionary details are filled before the signature check, so
                // they are available even when the result is SignatureInvalid.
                if (!m_dictionaryExists) {
                    GetDictionaryValues(dictonary, pkcs7.SignDate);
                    m_dictionaryExists = true;
                }

                 bool isCheckSignValid = pkcs7.Verify();
                if (!isCheckSignValid) {
                    m_signatureVerificationResult.Result = SignatureVerificationResults.SignatureInvalid;
                    m_signatureVerificationResult.Message = "Signature Invalid - The document has been altered or corrupted since the signature was applied.";
                    return 1;
                }

                // GetRevision gives the document revision that this signature covers. If it equals
                // TotalRevisions, no incremental update was saved after this signature.
                int thisSignatureRevision = acroFields.GetRevision(signatureFieldName);
                int totalRevisions = acroFields.TotalRevisions;
                if (thisSignatureRevision == totalRevisions) {
                    m_signatureVerificationResult.Result = SignatureVerificationResults.SignatureValidDocumentNotChanged;
                    m_signatureVerificationResult.Message = "Signature Valid - The document has not been modified since the signature was applied.";
                    m_signatureVerificationResult.Revision = thisSignatureRevision;
                    m_signatureVerificationResult.TotalRevisions = totalRevisions;
                    return 2;
                }


                // Reached when the signed revision is earlier than the last one, for example
                // revision 1 of 2 total.
                m_signatureVerificationResult.Result = SignatureVerificationResults.SignatureValidDocumentChanged;
                m_signatureVerificationResult.Message = "Signature Valid - The revision of the document that was covered by the signature has not been altered; however there have been subsequent changes to the document.";
                m_signatureVerificationResult.Revision = thisSignatureRevision;
                m_signatureVerificationResult.TotalRevisions = totalRevisions;
                return 3;
            }
            catch (Exception ex) {
                // The result objects are left unchanged here, so callers must check for -1 rather
                // than read SignatureVerificationResult.
                m_errorMessage = ex.Message;
                return -1;
            }
            finally {
                if (pdfReader != null) {
                    // Runs on every return path, including the early returns and the catch.
                    pdfReader.Close();
                }
            }
        }


        /// <summary>
        /// Walks every form field, asks for its revision, and returns the first field name whose
        /// revision equals revisionNo. An empty string means either no match or an exception;
        /// m_errorMessage tells the two apart.
        /// </summary>
        public string GetRevisionFieldName(byte[] pdfDoc, int revisionNo) {
            iTextSharp.text.pdf.PdfReader pdfReader = null;
            int revision = 0;
            string tagName = string.Empty;
            try {
                pdfReader = new iTextSharp.text.pdf.PdfReader(pdfDoc);

                iTextSharp.text.pdf.AcroFields acroFields = pdfReader.AcroFields;

                foreach (System.Collections.Generic.KeyValuePair<string, iTextSharp.text.pdf.AcroFields.Item> field in acroFields.Fields) {
                    revision = 0;
                    revision = acroFields.GetRevision(field.Key);
                    if (revision == revisionNo) {
                        tagName = field.Key;
                        break;
                    }
                }
                return tagName;
            }
            catch (Exception ex) {
                m_errorMessage = ex.Message;
                return string.Empty;
            }
            finally {
                if (pdfReader != null) {
                    pdfReader.Close();
                }
            }
        }

        /// <summary>
        /// Reads the /Name entry of the field's signature dictionary. If that entry is not a
        /// PdfString, the cast throws, and the catch returns an empty string with the message
        /// stored.
        /// </summary>
        public string GetSignerName(byte[] pdfDoc, String signatureFieldName) {
            iTextSharp.text.pdf.PdfReader pdfReader = null;
            try {
                pdfReader = new iTextSharp.text.pdf.PdfReader(pdfDoc);

                iTextSharp.text.pdf.AcroFields acroFields = pdfReader.AcroFields;

                iTextSharp.text.pdf.PdfDictionary dictonary = acroFields.GetSignatureDictionary(signatureFieldName);

                iTextSharp.text.pdf.PdfString signerString = (iTextSharp.text.pdf.PdfString)dictonary.Get(iTextSharp.text.pdf.PdfName.Name);

                String signerName = RemoveSlash(((System.Object)signerString).ToString());

                return signerName;
            }
            catch (Exception ex) {
                m_errorMessage = ex.Message;
                return string.Empty;
            }
            finally {
                if (pdfReader != null) {
                    pdfReader.Close();
                }
            }
        }






        /// <summary>
        /// Builds a new CertificateInformation from the certificate each time, so no values carry
        /// over from an earlier verification.
        /// </summary>
        private void GetCertificateDetailsFromCertificate(X509Certificate2 cert) {
            m_certDetails = new CertificateInformation();

            m_certDetails.IssuedTo = cert.Subject;
            m_certDetails.Issuer = cert.Issuer;

            m_certDetails.Thumbprint = cert.Thumbprint;
            m_certDetails.SerialNumber = cert.SerialNumber;
            m_certDetails.VersionNumber = cert.Version;

            m_certDetails.NotBefore = cert.NotBefore;
            m_certDetails.NotAfter = cert.NotAfter;

            m_certDetails.PublicKeyData = cert.GetPublicKeyString();
            // Combines the key algorithm's friendly name with the key length, for example "RSA
            // (2048 bits)".
            m_certDetails.PublicKeyAlgorithm = cert.PublicKey.Oid.FriendlyName + " (" + cert.PublicKey.Key.KeySize.ToString() + " bits)";
            // Adds the OID in parentheses after the friendly name, for example "sha256RSA
            // (1.2.840.113549.1.1.11)".
            m_certDetails.SignatureAlgorithm = cert.SignatureAlgorithm.FriendlyName + " (" + cert.SignatureAlgorithm.Value + ")";

            m_certDetails.RawCertificateData = cert.GetRawCertDataString();
        }

        #endregion
    }
}
