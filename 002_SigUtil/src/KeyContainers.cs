/*
 * Checks, lists and deletes key containers of the enhanced RSA provider through
 * CryptAcquireContext. isKeyAvailable relies on GetContainerNames, which enumerates through a
 * verify-only context; isKeyAvailable2 instead tries to open the named container directly, and
 * DeleteContainer opens it with the delete flag. Exceptions become a false or null result, with
 * their message kept in the shared static ErrorMessage, which these methods do not reset on
 * success.
 */
using System;
using System.Collections;
using System.Text;

namespace SigUtil
{
    public class KeyContainers
    {
        const string title = "KeyContainers";
        public static string ErrorMessage = "";

        const uint PROV_RSA_FULL = 1;

        const uint CRYPT_VERIFYCONTEXT = 0xf0000000;
        const uint CRYPT_FIRST = 1;
        const uint PP_ENUMCONTAINERS = 2;
        const uint CRYPT_MACHINE_KEYSET = 0x20;
        const uint CRYPT_DELETEKEYSET = 0x10;

        const string MS_ENHANCED_PROV = "Microsoft Enhanced Cryptographic Provider v1.0";

        public static bool DeleteContainer(string container,bool MachineKey)
        {
            string ProvName = MS_ENHANCED_PROV;
            IntPtr hProv = IntPtr.Zero;
            IntPtr hKey = IntPtr.Zero;
            uint ProvType = PROV_RSA_FULL;

            // With MachineKey the flags become 0x10 | 0x20 = 0x30, so the machine keyset is
            // targeted; the acquire call itself performs the deletion, and its result is returned.
            uint Flags = CRYPT_DELETEKEYSET;
            if (MachineKey) Flags |= CRYPT_MACHINE_KEYSET;
            try
            {
                return Win32.CryptAcquireContext(ref hProv, container, ProvName, ProvType, Flags);
            }
            catch (Exception e)
            {
                ErrorMessage = e.Message;
            }
            return false;
        }

        public static bool isKeyAvailable2(string container)
        {
            string ProvName = MS_ENHANCED_PROV;
            IntPtr hProv = IntPtr.Zero;
            IntPtr hKey = IntPtr.Zero;
            uint ProvType = PROV_RSA_FULL;
            uint Flags = 0;

            try
            {
                // Zero flags open an existing container; success means it exists and can be
                // opened, and the handle is then released at once.
                if (Win32.CryptAcquireContext(ref hProv, container, ProvName, ProvType, Flags) == false) return false;
                if (hProv != IntPtr.Zero) Win32.CryptReleaseContext(hProv, 0);
                return true;
            }
            catch (Exception e)
            {
                ErrorMessage = e.Message;
            }
            return false;
        }

        public static bool isKeyAvailable(string containerName)
        {
            string[] ar = GetContainerNames();
            // Null covers both a failed and an empty enumeration, so either reads as not
            // available; matching is exact and case-sensitive.
            if (ar == null) return false;
            foreach (string s in ar)
                if (s == containerName) return true;
            return false;
        }

        static string[] GetContainerNames()
        {
            ArrayList v = new ArrayList();
            uint dl = 256;
            string ProvName = MS_ENHANCED_PROV;
            string ContName = null;            
            uint ProvType = PROV_RSA_FULL;
            uint Flags = CRYPT_VERIFYCONTEXT;
            uint dwParam = PP_ENUMCONTAINERS;
            IntPtr hProv = IntPtr.Zero;
            uint flag = CRYPT_FIRST;

            try
            {
                // A verify-only context with no container name is enough to enumerate container
                // names.
                if (Win32.CryptAcquireContext(ref hProv, ContName, ProvName, ProvType, Flags) == false) return null; ;
                ASCIIEncoding encoding = new ASCIIEncoding();
                StringBuilder sbdata = new StringBuilder(256);
                flag = CRYPT_FIRST;
                // CRYPT_FIRST starts the enumeration and 0 continues it; the loop ends when no
                // further name is returned. dl is reset to the 256-character buffer size each pass
                // because the call overwrites it with the returned length.
                while (Win32.CryptGetProvParam(hProv, dwParam, sbdata, ref dl, flag))
                {
                    flag = 0;
                    v.Add(sbdata.ToString());
                    dl = 256;
                }
                if (hProv != IntPtr.Zero) Win32.CryptReleaseContext(hProv, 0);
            }
            catch (Exception e)
            {
                ErrorMessage = e.Message;
            }
            if (v.Count == 0) return null;
            else return (string[])v.ToArray(System.Type.GetType("System.String"));
        }
    }
}
