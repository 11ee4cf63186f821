/*
 * Declares P/Invoke entry points: CryptoAPI context and provider calls from advapi32, certificate
 * store and context calls from crypt32, and a few calls from coredll, winmm and user32. Every
 * import sets SetLastError, so Marshal.GetLastWin32Error can report why a call failed.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace SigUtil
{
    class Win32
    {
        const string mCryptDll = "coredll.dll";
        const string dCryptDll = "advapi32.dll";
        const string ImportDll = "advapi32.dll";

        [DllImport("coredll.dll", EntryPoint = "SipShowIM", SetLastError = true)]
        public static extern int SipShowIM(int state);

        [DllImport("winmm.dll", EntryPoint = "PlaySound", SetLastError = true)]
        public static extern int PlaySound(string szSound, IntPtr hModule, int flags);

        [DllImport("user32.dll", EntryPoint = "SetForegroundWindow", SetLastError = true)]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll", EntryPoint = "GetCapture", SetLastError = true)]
        public static extern IntPtr GetCapture();

        /// <summary>
        /// ImportDll names the library for these CryptoAPI imports, so changing it redirects all
        /// four declarations.
        /// </summary>
        [DllImport(ImportDll, EntryPoint = "CryptAcquireContext", SetLastError = true)]
        public static extern bool CryptAcquireContext(ref IntPtr hProv, string pszContainer, string pszProvider, uint dwProvType, uint dwFlags);

        [DllImport(ImportDll, EntryPoint = "CryptReleaseContext", SetLastError = true)]
        public static extern bool CryptReleaseContext(IntPtr hProv, uint dwFlags);

        [DllImport(ImportDll, EntryPoint = "CryptGetProvParam", SetLastError = true)]
        public static extern bool CryptGetProvParam(IntPtr hProv, uint dwParam, [In,Out] byte[] pbData, ref uint dwDataLen, uint dwFlags);

        /// <summary>
        /// Overload used for container enumeration: the StringBuilder is marshaled as an ANSI
        /// string buffer, so the caller must give it a capacity that matches dwDataLen.
        /// </summary>
        [DllImport(ImportDll, EntryPoint = "CryptGetProvParam", SetLastError = true)]
        public static extern bool CryptGetProvParam(IntPtr hProv, uint dwParam, [MarshalAs(UnmanagedType.LPStr)] StringBuilder pbData, ref uint dwDataLen, uint dwFlags);

        /// <summary>
        /// CharSet.Auto marshals the store name as a Unicode string on Windows NT-based systems;
        /// the store type and flags pass through unchanged.
        /// </summary>
        [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern IntPtr CertOpenStore(IntPtr storetype, IntPtr dummy, IntPtr hCryptProv, uint dwFlags, String storename);

        [DllImport("crypt32.dll", SetLastError = true)]
        public static extern bool CertCloseStore(IntPtr hCertStore, uint dwFlags);

        /// <summary>
        /// The find string is always sent as a wide string, and pPrevCertCntxt carries the previous
        /// match so repeated calls walk the store.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true)]
        public static extern IntPtr CertFindCertificateInStore(IntPtr hCertStore,uint dwCertEncodingType,uint dwFindFlags,uint dwFindType,[In, MarshalAs(UnmanagedType.LPWStr)] String pszFindString,IntPtr pPrevCertCntxt);

        [DllImport("crypt32.dll", SetLastError = true)]
        public static extern bool CertAddCertificateContextToStore(IntPtr hCertStore,IntPtr CertCntxt,uint dwAddDisposition,IntPtr pCopyCertCntxt);

        [DllImport("crypt32.dll", SetLastError = true)]
        public static extern IntPtr CertCreateCertificateContext(uint dwCertEncodingType,[In] byte[] pbCertEncoded,uint cbCertEncoded);

        /// <summary>
        /// Despite its name, the last argument carries the property data pointer; CertStore passes
        /// a marshaled key-provider info block here.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true)]
        public static extern bool CertSetCertificateContextProperty(IntPtr CertCntxt,uint dwPropId,uint dwFlags,IntPtr hCryptProv);
        
        [DllImport("crypt32.dll", SetLastError = true)]
        public static extern bool CertSetEnhancedKeyUsage(IntPtr CertCntxt, IntPtr Usage);

        /// <summary>
        /// Takes a certificate context, not a store handle, whatever the parameter is called.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true)]
        public static extern bool CertFreeCertificateContext(IntPtr hCertStore);

        [DllImport("crypt32.dll", SetLastError = true)]
        public static extern bool CryptDecodeObjectEx(uint CertEncodingType,uint lpszStructType,IntPtr pbEncoded, uint cbEncoded,uint flags,IntPtr pDecodePara,IntPtr pvStructInfo,ref uint cbStructInfo);
    }
}
