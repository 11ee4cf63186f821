/*
 * Checks that signatures made with a time-stamp authority configured carry a valid token from it.
 * Each test starts a TsaServer.exe process under mono through the nested Tsa class, points a
 * TSAInfo at its URL, signs a new or pre-reserved PDF, and passes the result through Verified and
 * then AssertStamped. The server process is owned by a using block, so it is killed after each
 * test even when an assertion fails.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using iTextSharp.text.pdf;
using lorriRia.SigningEngine.PdfSigner;
using Xunit;

public class TsaTests {
    /// <summary>Runs the time-stamp server stand-in on a free loopback port.</summary>
    sealed class Tsa : IDisposable {
        readonly Process m_process;
        public readonly string Url;

        /// <summary>
        /// Any credentials given are appended to the server's command line, so a server started
        /// with a user and password expects them on each request.
        /// </summary>
        public Tsa(params string[] credentials) {
            // Binding to port 0 lets the OS pick a free loopback port; the listener is stopped
            // again so the server process can bind that same port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TsaServer.exe") + "\" " + Url + " \"" + Pdfs.Data("tsa.pfx") + "\" test " + string.Join(" ", credentials));
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            m_process = Process.Start(start);
            // The constructor blocks until the server prints its first line; if stdout closes with
            // no line, the stderr text becomes the failure message instead.
            Assert.StartsWith("Listening", m_process.StandardOutput.ReadLine() ?? m_process.StandardError.ReadToEnd());
        }

        public void Dispose() {
            // WaitForExit after Kill makes sure the process has ended before the next test starts
            // another server.
            m_process.Kill();
            m_process.WaitForExit();
        }
    }

    /// <summary>
    /// Requires the project's own verifier to return 2 for the field, then re-reads the signature
    /// through iTextSharp to get the PdfPkcs7 that holds the token.
    /// </summary>
    static PdfPkcs7 Verified(byte[] pdf, string fieldName) {
        Assert.Equal(2, new PdfVerify().VerifySignature(pdf, fieldName));
        return new PdfReader(pdf).AcroFields.VerifySignature(fieldName);
    }

    static void AssertStamped(PdfPkcs7 pkcs7) {
        Assert.NotNull(pkcs7.TimeStampToken);
        Assert.Equal("1.3.6.1.4.1.99999.1", pkcs7.TimeStampToken.TimeStampInfo.Policy);
        // The stamp time must fall between two minutes before and one minute after the moment of
        // checking.
        Assert.InRange(pkcs7.TimeStampDate, DateTime.Now.AddMinutes(-2), DateTime.Now.AddMinutes(1));
        Assert.True(pkcs7.VerifyTimestampImprint());
    }

    [Fact]
    public void SignPdfCarriesATokenFromTheTsa() {
        using (Tsa tsa = new Tsa()) {
            PdfSign signer = Pdfs.Signer("Sig1");
            TSAInfo info = new TSAInfo();
            info.Server = tsa.Url;
            signer.TSA = info;
            AssertStamped(Verified(Pdfs.Sign(signer, Pdfs.NewPdf(), false), "Sig1"));
        }
    }

    [Fact]
    public void TsaCredentialsAreSent() {
        using (Tsa tsa = new Tsa("tsauser", "tsapass")) {
            PdfSign signer = Pdfs.Signer("Sig1");
            TSAInfo info = new TSAInfo();
            info.Server = tsa.Url;
            info.Username = "tsauser";
            info.Password = "tsapass";
            signer.TSA = info;
            AssertStamped(Verified(Pdfs.Sign(signer, Pdfs.NewPdf(), false), "Sig1"));

            // The same TSAInfo is changed and assigned again, so this second signing sends the
            // right user with a wrong password.
            info.Password = "wrong";
            signer.TSA = info;
            // A refused stamp makes SignPdf return null and leaves the server's HTTP 401 status in
            // ErrorMessage.
            Assert.Null(signer.SignPdf(Pdfs.NewPdf(), null, null, Pdfs.Data("signer.pfx"), Pdfs.Password, CertificateTypes.SelfSigned, false));
            Assert.Contains("401", signer.ErrorMessage);
        }
    }

    [Fact]
    public void PostSignPdfCarriesATokenFromTheTsa() {
        using (Tsa tsa = new Tsa()) {
            byte[] covered;
            // The PDF has its signature space already reserved; the covered bytes are signed
            // outside, and PostSignPdf inserts that signature and fetches the token.
            byte[] pdf = PdfVerifyTests.ReservedSignature("Reserved", out covered);
            PdfSignExt2 signer = new PdfSignExt2();
            TSAInfo info = new TSAInfo();
            info.Server = tsa.Url;
            signer.TSA = info;
            byte[] signed = signer.PostSignPdf(pdf, Pdfs.Data("signer.cer"), PdfVerifyTests.SignWithSignerKey(covered), null, "Reserved");
            AssertStamped(Verified(signed, "Reserved"));
        }
    }
}
