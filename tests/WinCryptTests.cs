/*
 * Exercises the SigUtil helpers for certificate stores, RSA key containers and certificate
 * requests. Each test gets a fresh class instance, so the constructor switches to a scratch
 * configuration before every test. Issue links the two halves: it uses BouncyCastle and the test
 * CA from ca.pfx to certify the public key of a CryptoRSA container, so a store entry can then be
 * tied back to that container's private key. Container names get a random GUID suffix so runs do
 * not collide with containers left by earlier runs.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.X509;
using SigUtil;
using Xunit;

// Certificate stores, key containers and decoding through the Windows crypto API (its stand-in here).
public class WinCryptTests {
    static readonly byte[] Data = Encoding.ASCII.GetBytes("Signed through a certificate in the store.");

    public WinCryptTests() { PadRecords.UseScratchConfig(); }

    static X509Certificate2 CaCertificate() {
        return new X509Certificate2(Pdfs.Data("ca.pfx"), Pdfs.Password);
    }

    /// <summary>A certificate for the container's public key, issued by the test CA.</summary>
    static System.Security.Cryptography.X509Certificates.X509Certificate Issue(CryptoRSA holder, string commonName) {
        Pkcs12Store ca = new Pkcs12StoreBuilder().Build();
        using (FileStream pfx = File.OpenRead(Pdfs.Data("ca.pfx"))) ca.Load(pfx, Pdfs.Password.ToCharArray());
        string alias = null;
        // If the PKCS#12 file holds more than one key entry, the last one enumerated is used as
        // the issuer.
        foreach (string name in ca.Aliases) if (ca.IsKeyEntry(name)) alias = name;
        // Only the public modulus and exponent are exported (false), which is all the certificate
        // needs.
        RSAParameters key = holder.GetPrivRSA().ExportParameters(false);
        X509V3CertificateGenerator generator = new X509V3CertificateGenerator();
        // The serial comes from the current tick count, so certificates issued in the same run
        // differ.
        generator.SetSerialNumber(BigInteger.ValueOf(DateTime.Now.Ticks));
        generator.SetIssuerDN(ca.GetCertificate(alias).Certificate.SubjectDN);
        generator.SetSubjectDN(new X509Name("CN=" + commonName));
        // Backdating the start by a day keeps the certificate valid despite clock skew between UTC
        // and the store's checks.
        generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
        generator.SetNotAfter(DateTime.UtcNow.AddYears(10));
        generator.SetPublicKey(new RsaKeyParameters(false, new BigInteger(1, key.Modulus), new BigInteger(1, key.Exponent)));
        Org.BouncyCastle.X509.X509Certificate cert = generator.Generate(new Asn1SignatureFactory("SHA256WithRSA", ca.GetKey(alias).Key));
        return new System.Security.Cryptography.X509Certificates.X509Certificate(cert.GetEncoded());
    }

    [Fact]
    public void RootStoreFindsACertificateByPartOfItsIssuer() {
        X509Certificate2 ca = CaCertificate();
        Assert.True(CertStore.AddCertInRootStore(ca));
        // The search text differs in letter case from the issuer name passed elsewhere in these
        // tests, so the test expects a partial, case-insensitive issuer match.
        Assert.Equal(ca.RawData, CertStore.CertFindCertificateInRootStore("test ROOT ca").GetRawCertData());
        Assert.Null(CertStore.CertFindCertificateInRootStore("No Such Issuer"));
    }

    [Fact]
    public void CertificateInMyStoreSignsWithItsContainerKey() {
        string container = "holder-" + Guid.NewGuid().ToString("N");
        CryptoRSA holder = new CryptoRSA(container, CspProviderFlags.NoFlags);
        holder.ExportPublicKey();
        System.Security.Cryptography.X509Certificates.X509Certificate cert = Issue(holder, "Container Holder");
        Assert.True(CertStore.AddCertInRootStore(CaCertificate()));
        // Adding the certificate with the container name links it to the key generated above; the
        // CA is added to the root store first.
        Assert.True(CertStore.AddCertInMyStore(cert, container, true));

        Assert.Equal(cert.GetRawCertData(), CertStore.CertFindCertificateInMyStore("Container Holder", "Test Root CA").GetRawCertData());
        Assert.Null(CertStore.CertFindCertificateInMyStore("Someone Else", "Test Root CA"));

        // Opening by thumbprint must find the private key through the store entry; an empty
        // ErrorMessage is how CryptoRSA reports success.
        CryptoRSA byThumbprint = new CryptoRSA(new X509Certificate2(cert).Thumbprint);
        Assert.Equal(string.Empty, byThumbprint.ErrorMessage);
        CryptoRSA other = new CryptoRSA();
        Assert.True(other.ImportRemoteCertificate(cert));
        // The container key signs and unwraps while the imported certificate's public key verifies
        // and wraps, so both directions prove the link.
        Assert.True(other.Verify(Data, byThumbprint.Sign(Data)));
        Assert.Equal(Data, byThumbprint.Unwrap(other.Wrap(Data)));
        Assert.False(other.ImportRemoteCertificate(new System.Security.Cryptography.X509Certificates.X509Certificate(Pdfs.Data("ec.cer"))));
    }

    [Fact]
    public void KeyContainersAreFoundListedAndDeleted() {
        string container = "listed-" + Guid.NewGuid().ToString("N");
        new CryptoRSA(container, CspProviderFlags.NoFlags).ExportPublicKey();
        // The container is also checked in a recorded form: the 16-byte MD5 of its UTF-8 name read
        // as a Guid, whose first three fields take the bytes in little-endian order.
        string recorded = new Guid(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(container))).ToString();

        Assert.True(KeyContainers.isKeyAvailable2(container));
        Assert.True(KeyContainers.isKeyAvailable(recorded));
        Assert.True(KeyContainers.DeleteContainer(container, false));
        Assert.False(KeyContainers.isKeyAvailable2(container));
        Assert.False(KeyContainers.isKeyAvailable(recorded));
        // Deleting a container that is already gone returns false.
        Assert.False(KeyContainers.DeleteContainer(container, false));
    }

    [Fact]
    public void SubjectIsReadFromACertificateRequest() {
        Assert.Equal("Jane Signer", CryptoRSA.GetSubjectNameFromPKCS10(File.ReadAllText(Pdfs.Data("request.b64"))));
    }
}
