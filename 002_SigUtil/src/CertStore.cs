/*
 * Adds certificates to the system stores named MY and ROOT and finds them again, working on raw
 * native handles through the Win32 declarations. Adding builds a native certificate context from
 * the DER bytes, can tie it to a key container when the target is MY, and stores it with
 * replace-existing. Lookups walk a store with an issuer-string search and copy each match's
 * encoded bytes into a managed certificate before the native context is freed. CertPEMtoX509 turns
 * PEM text into a certificate, and GetCertCN extracts the CN that the MY lookup compares. Crypto
 * exceptions are swallowed, so callers see only false or null.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography; //CryptographicException

namespace SigUtil
{
    public class CertStore
    {
        const uint PROV_RSA_FULL = 1;
        const uint CRYPT_MACHINE_KEYSET = 0x20;

        const uint CERT_KEY_PROV_INFO_PROP_ID = 2;

        const string MS_ENHANCED_PROV = "Microsoft Enhanced Cryptographic Provider v1.0";
        const string MY = "MY";
        const string ROOT = "ROOT";
        
        const uint X509_ASN_ENCODING = 1;

        const uint CERT_FIND_SUBJECT_STR = (8 << 16) | 7; //524295
        const uint CERT_FIND_ISSUER_STR = (8 << 16) | 4; //524292

        const uint CERT_STORE_ADD_REPLACE_EXISTING = 3;

        /// <summary>
        /// Sequential layout keeps the fields in declared order and the two names marshal as wide
        /// strings, so StructureToPtr can lay this out in unmanaged memory for the property call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class CRYPT_KEY_PROV_INFO
        {
            [MarshalAs(UnmanagedType.LPWStr)]
            public String pwszContainerName;
            [MarshalAs(UnmanagedType.LPWStr)]
            public String pwszProvName;
            public uint dwProvType;
            public uint dwFlags;
            public uint cProvParam;
            public IntPtr rgProvParam;
            public uint dwKeySpec;
        }

        /// <summary>
        /// Laid over the native context returned by a store search; only pbCertEncoded and
        /// cbCertEncoded are read, so the field order must stay as declared for their offsets to
        /// line up.
        /// </summary>
        internal struct CertificateContext
        {
            public uint dwCertEncodingType;
            public IntPtr pbCertEncoded;
            public uint cbCertEncoded;
            public IntPtr pCertInfo;
            public IntPtr hCertStore;
        }

        /// <summary>
        /// Returns true only when the certificate reached the store; when keys are linked, the key
        /// property must also have been set first, and any earlier failure leaves ret false.
        /// </summary>
        static bool AddCertInStore(X509Certificate Cert,string STORE, string container, bool bLinkKeys)
        {
            IntPtr hCertStore = IntPtr.Zero;
            IntPtr hCertCntxt = IntPtr.Zero;
            bool ret = false;

            try
            {
                hCertStore = Win32.CertOpenStore((IntPtr)10, IntPtr.Zero, IntPtr.Zero, 0x10001, STORE);
                if (hCertStore != IntPtr.Zero)
                {
                    byte[] pbCertEncoded = Cert.GetRawCertData();

                    hCertCntxt = Win32.CertCreateCertificateContext(X509_ASN_ENCODING, pbCertEncoded, (uint)pbCertEncoded.Length);

                    if (hCertCntxt != IntPtr.Zero)
                    {
                        // Key linking happens only for MY; for ROOT, or when bLinkKeys is false,
                        // the certificate is added with no key reference.
                        if (STORE == MY && bLinkKeys != false)
                        {
                            CRYPT_KEY_PROV_INFO CryptKeyProvInfo = new CRYPT_KEY_PROV_INFO();
                            CryptKeyProvInfo.pwszContainerName = container;
                            CryptKeyProvInfo.dwProvType = PROV_RSA_FULL;
                            CryptKeyProvInfo.pwszProvName = MS_ENHANCED_PROV;
                            CryptKeyProvInfo.dwKeySpec = 1;

                            // StructureToPtr also allocates native copies of the two strings
                            // inside the block.
                            IntPtr CryptKeyProvInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf(CryptKeyProvInfo));
                            Marshal.StructureToPtr(CryptKeyProvInfo, CryptKeyProvInfoPtr, false);

                            ret = Win32.CertSetCertificateContextProperty(hCertCntxt, CERT_KEY_PROV_INFO_PROP_ID, 0, CryptKeyProvInfoPtr);
                            // DestroyStructure frees those string copies and must run before
                            // FreeHGlobal releases the block that points to them.
                            Marshal.DestroyStructure(CryptKeyProvInfoPtr, typeof(CRYPT_KEY_PROV_INFO));
                            Marshal.FreeHGlobal(CryptKeyProvInfoPtr);
                            // The add is skipped when the property could not be set, so this path
                            // never stores a certificate in MY without its key link.
                            if (ret == true) ret = Win32.CertAddCertificateContextToStore(hCertStore, hCertCntxt, CERT_STORE_ADD_REPLACE_EXISTING, IntPtr.Zero);
                        }
                        else
                        {
                            ret = Win32.CertAddCertificateContextToStore(hCertStore, hCertCntxt, CERT_STORE_ADD_REPLACE_EXISTING, IntPtr.Zero);
                        }
                        Win32.CertFreeCertificateContext(hCertCntxt);
                    }
                    Win32.CertCloseStore(hCertStore, 0);
                }
            }
            catch (CryptographicException e1)
            {
            }
            return ret;
        }

        public static bool AddCertInMyStore(X509Certificate Cert, string container, bool bPrivateKeys)
        {
            return AddCertInStore(Cert, MY, container, bPrivateKeys);
        }

        public static bool AddCertInRootStore(X509Certificate Cert)
        {
            return AddCertInStore(Cert, ROOT, "", false);
        }

        public static X509Certificate2 CertPEMtoX509(string X509PEM)
        {
            int start = X509PEM.IndexOf("-----BEGIN CERTIFICATE-----");
            int end = X509PEM.IndexOf("-----END CERTIFICATE-----");
            if (start != -1  && end != -1)
            {                
                // 27 is the length of the BEGIN marker (5 + 5 + 1 + 11 + 5), so the substring is
                // exactly the base64 between the markers; e.g. start 0 and end 1027 leave 1000
                // characters.
                X509PEM = X509PEM.Substring(start+27, end-start-27);
                // Line breaks inside the block are whitespace, which the base64 decoder skips.
                byte[] x509Cert = Convert.FromBase64String(X509PEM);
                try
                {
                    X509Certificate2 cert = new X509Certificate2(x509Cert);
                    return cert;
                }
                catch (CryptographicException e2)
                {
                }
            }
            // Null means a marker was missing or the decoded bytes did not form a certificate.
            return null;
        }

        public static X509Certificate CertFindCertificateInRootStore(string Issuer)
        {
            IntPtr hCertStore = IntPtr.Zero;
            IntPtr hCertCntxt = IntPtr.Zero;
            X509Certificate Cert = null;
            try
            {
                hCertStore = Win32.CertOpenStore((IntPtr)10, IntPtr.Zero, IntPtr.Zero, 0x10001, ROOT);
                if (hCertStore != IntPtr.Zero)
                {
                    hCertCntxt = Win32.CertFindCertificateInStore(hCertStore, X509_ASN_ENCODING, 0, CERT_FIND_ISSUER_STR, Issuer, hCertCntxt);
                    if (hCertCntxt != IntPtr.Zero)
                    {                        
                        CertificateContext CertCntxt = (CertificateContext)Marshal.PtrToStructure(hCertCntxt, typeof(CertificateContext));
                        // Copying the encoded bytes into a managed array keeps the returned
                        // certificate independent of the native context freed below.
                        byte[] pClonedData = new byte[(int)CertCntxt.cbCertEncoded];
                        Marshal.Copy(CertCntxt.pbCertEncoded, pClonedData, 0, (int)CertCntxt.cbCertEncoded);
                        Cert = new X509Certificate(pClonedData);                        
                    }
                    if (hCertCntxt != IntPtr.Zero) Win32.CertFreeCertificateContext(hCertCntxt);
                    Win32.CertCloseStore(hCertStore, 0);
                }
            }
            catch (CryptographicException e1)
            {
            }
            return Cert;
        }

        /// <summary>
        /// Splits on commas, trims each part and returns the text after the first part that starts
        /// with CN=; e.g. "CN=Signer 1, O=Example" gives "Signer 1". The prefix match is
        /// case-sensitive, and a name with no CN part gives an empty string.
        /// </summary>
        public static string GetCertCN(string name)
        {
            string uname = "";
            foreach(string s in name.Split(','))
                if (s.Trim().StartsWith("CN=", StringComparison.Ordinal)) 
                {
                    uname = s.Trim().Substring(3).Trim();
                    break;
                }
            return uname;
        }

        /// <summary>
        /// Picks the first issuer-search match whose CN equals the trimmed Subject exactly; Subject
        /// must not be null.
        /// </summary>
        public static X509Certificate CertFindCertificateInMyStore(string Subject, string Issuer)
        {
            IntPtr hCertStore = IntPtr.Zero;
            IntPtr hCertCntxt = IntPtr.Zero;
            X509Certificate Cert = null;
            try
            {
                hCertStore = Win32.CertOpenStore((IntPtr)10, IntPtr.Zero, IntPtr.Zero, 0x10001, MY);
                if (hCertStore != IntPtr.Zero)
                {                    
                    hCertCntxt = Win32.CertFindCertificateInStore(hCertStore, X509_ASN_ENCODING, 0, CERT_FIND_ISSUER_STR, Issuer, hCertCntxt);
                    while (hCertCntxt != IntPtr.Zero)
                    {
                        CertificateContext CertCntxt = (CertificateContext)Marshal.PtrToStructure(hCertCntxt, typeof(CertificateContext));
                        byte[] pClonedData = new byte[(int)CertCntxt.cbCertEncoded];
                        Marshal.Copy(CertCntxt.pbCertEncoded, pClonedData, 0, (int)CertCntxt.cbCertEncoded);
                        X509Certificate CertTempr = new X509Certificate(pClonedData);
                        if (GetCertCN(CertTempr.GetName()) == Subject.Trim())
                        {
                            Cert = CertTempr;
                            break;
                        }
                        // Passing the current context as the previous one continues the search
                        // after it, and the search call releases that previous context, so only
                        // the last one needs an explicit free.
                        hCertCntxt = Win32.CertFindCertificateInStore(hCertStore, X509_ASN_ENCODING, 0, CERT_FIND_ISSUER_STR, Issuer, hCertCntxt);
                    }
                    // After a break, hCertCntxt still holds the matching context; when the loop
                    // ends on its own it is zero and nothing is freed.
                    if (hCertCntxt != IntPtr.Zero)
                        Win32.CertFreeCertificateContext(hCertCntxt);
                    Win32.CertCloseStore(hCertStore, 0);
                }
            }
            catch (CryptographicException e1)
            {
            }            
            return Cert;
        }
    }
}
