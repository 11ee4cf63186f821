using System;
using iTextSharp.text.pdf;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.X509;

namespace lorriRia.SigningEngine.PdfSigner {
    /// <summary>
    /// The library's PKCS#7 container with the settings of the time-stamp authority that
    /// GetEncodedPKCS7 asks for a token when TSAServer is set.
    /// </summary>
    public class ModPdfPKCS7 : PdfPkcs7 {
        public string TSAServer = string.Empty;
        public string TSAUsername = string.Empty;
        public string TSAPassword = string.Empty;

        public ModPdfPKCS7(ICipherParameters privKey, X509Certificate[] certChain, object[] crlList, string hashAlgorithm, bool hasRSAdata)
            : base(privKey, certChain, crlList, hashAlgorithm, hasRSAdata) {
        }

        public byte[] GetEncodedPKCS7() {
            if (string.IsNullOrEmpty(TSAServer)) return GetEncodedPkcs7();
            ITsaClient tsaClient = new TsaClientBouncyCastle(TSAServer, TSAUsername, TSAPassword);
            return GetEncodedPkcs7(null, DateTime.Now, tsaClient, null);
        }
    }
}
