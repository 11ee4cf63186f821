using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.util;
using iTextSharp.text;
using iTextSharp.text.pdf;
using lorriRia.SigningEngine.PdfSigner;
using Xunit;

public class PdfVerifyTests {
    [Fact]
    public void VerifyReadsBackWhatWasSigned() {
        byte[] signed = Pdfs.Sign(Pdfs.Signer("Sig1"), Pdfs.NewPdf(), false);
        PdfVerify verifier = new PdfVerify();

        Assert.Equal(2, verifier.VerifySignature(signed, "Sig1"));
        Assert.Equal(SignatureVerificationResults.SignatureValidDocumentNotChanged, verifier.SignatureVerificationResult.Result);
        Assert.Equal(1, verifier.SignatureVerificationResult.TotalRevisions);
        Assert.Equal("Jane Signer", verifier.Signature.Name);
        Assert.Equal("Agreement", verifier.Signature.Reason);
        Assert.Equal("Springfield", verifier.Signature.Location);
        Assert.Equal("Adobe.PPKLite", verifier.Signature.Filter);
        Assert.Equal("Sig", verifier.Signature.Type);
        Assert.Contains("CN=Jane Signer", verifier.CertificateDetails.IssuedTo);
        Assert.Contains("CN=Test Root CA", verifier.CertificateDetails.Issuer);
        Assert.Equal("RSA (2048 bits)", verifier.CertificateDetails.PublicKeyAlgorithm);
        Assert.Equal("Jane Signer", verifier.GetSignerName(signed, "Sig1"));
    }

    [Fact]
    public void VerifyReportsAlteredBytesMissingFieldsAndNonPdf() {
        byte[] signed = Pdfs.Sign(Pdfs.Signer("Sig1"), Pdfs.NewPdf(), false);
        signed[10] ^= 1;
        PdfVerify verifier = new PdfVerify();
        Assert.Equal(1, verifier.VerifySignature(signed, "Sig1"));
        Assert.Equal(SignatureVerificationResults.SignatureInvalid, verifier.SignatureVerificationResult.Result);
        Assert.Equal(-1, verifier.VerifySignature(signed, "NoSuchField"));
        Assert.Equal(-1, verifier.VerifySignature(new byte[] { 1, 2, 3 }, "Sig1"));
        Assert.Equal(string.Empty, verifier.GetSignerName(signed, "NoSuchField"));
    }

    /// <summary>A PDF whose field carries a reserved signature, and the bytes its byte range covers.</summary>
    internal static byte[] ReservedSignature(string fieldName, out byte[] covered) {
        MemoryStream ms = new MemoryStream();
        PdfStamper stamper = PdfStamper.CreateSignature(new PdfReader(Pdfs.NewPdf()), ms, '\0');
        PdfSignatureAppearance appearance = stamper.SignatureAppearance;
        appearance.SetVisibleSignature(new Rectangle(100, 100, 300, 160), 1, fieldName);
        appearance.Layer2Text = "Reserved";
        PdfSignature dic = new PdfSignature(PdfName.AdobePpklite, PdfName.AdbePkcs7Detached);
        dic.Put(PdfName.Ft, PdfName.Sig);
        dic.Put(PdfName.M, new PdfDate(DateTime.Now));
        dic.Put(PdfName.Name, new PdfString("Jane Signer"));
        dic.Put(PdfName.Location, new PdfString("Springfield"));
        dic.Put(PdfName.Reason, new PdfString("Agreement"));
        appearance.CryptoDictionary = dic;
        NullValueDictionary<PdfName, int> exclusion = new NullValueDictionary<PdfName, int>();
        exclusion[PdfName.Contents] = 8192 * 2 + 2;
        appearance.PreClose(exclusion);
        MemoryStream range = new MemoryStream();
        byte[] buffer = new byte[8192];
        int read;
        Stream stream = appearance.RangeStream;
        while ((read = stream.Read(buffer, 0, buffer.Length)) > 0) range.Write(buffer, 0, read);
        covered = range.ToArray();
        PdfDictionary contents = new PdfDictionary();
        contents.Put(PdfName.Contents, new PdfString(new byte[8192]).SetHexWriting(true));
        appearance.Close(contents);
        return ms.ToArray();
    }

    internal static byte[] SignWithSignerKey(byte[] data) {
        RSACryptoServiceProvider key = (RSACryptoServiceProvider)new X509Certificate2(Pdfs.Data("signer.pfx"), Pdfs.Password).PrivateKey;
        return key.SignData(data, new SHA1CryptoServiceProvider());
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void PostSignEmbedsAnExternalSignature(bool byPath) {
        byte[] covered;
        byte[] pdf = ReservedSignature("Reserved", out covered);
        byte[] signature = SignWithSignerKey(covered);
        byte[] hash = SHA1.Create().ComputeHash(covered);

        PdfSignExt2 signer = new PdfSignExt2();
        signer.TSA = new TSAInfo();
        byte[] signed = byPath
            ? signer.PostSignPdf(pdf, Pdfs.Data("signer.cer"), signature, hash, "Reserved")
            : signer.PostSignPdf(pdf, File.ReadAllBytes(Pdfs.Data("signer.cer")), signature, hash, "Reserved");

        Assert.Equal(2, new PdfVerify().VerifySignature(signed, "Reserved"));
        Assert.Equal("Jane Signer", signer.Signature.Name);
        Assert.Equal("Agreement", signer.Signature.Reason);
        Assert.Equal("Springfield", signer.Signature.Location);
        Assert.Equal("adbe.pkcs7.detached", signer.Signature.SubFilter);
    }
}
