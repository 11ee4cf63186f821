using System;
using System.Drawing;
using System.IO;
using lorriRia.SigningEngine.PdfSigner;
using SigUtil;

// Signs a PDF in a new visible field, with a signature-pad record's image when one is given,
// then verifies the result.
class Program {
    static int Main(string[] args) {
        if (args.Length < 4) {
            Console.WriteLine("usage: Example.exe <in.pdf> <signer.pfx> <password> <out.pdf> [signature-pad record]");
            return 2;
        }
        PdfSign signer = new PdfSign();
        SignatureInfo signature = new SignatureInfo();
        signature.Reason = "Agreement";
        signature.Location = "Springfield";
        signer.Signature = signature;
        SignatureFieldInfo field = new SignatureFieldInfo();
        field.CreateField = true;
        field.FieldName = "Signature1";
        field.PageNo = 1;
        field.StartingX = 72;
        field.StartingY = 72;
        field.Width = 300;
        field.Height = 100;
        string signData = null;
        if (args.Length > 4) {
            byte[] record = File.ReadAllBytes(args[4]);
            SignatureData pad = new SignatureData(record);
            field.SignatureImage = pad.GetSignatureImage(pad.RawDataBytes, Color.Navy, Color.White, 300, 100, true, false, false, 0);
            field.SignatureImageOption = SignatureImageOptions.ImageBesideDetails;
            signData = Convert.ToBase64String(record);
        }
        signer.SignatureField = field;
        signer.MetaData = new MetaDataInfo();
        signer.TSA = new TSAInfo();

        byte[] signed = signer.SignPdf(File.ReadAllBytes(args[0]), signData, null, args[1], args[2], CertificateTypes.SelfSigned, false);
        if (signed == null) {
            Console.WriteLine("Signing failed: " + signer.ErrorMessage);
            return 1;
        }
        File.WriteAllBytes(args[3], signed);

        PdfVerify verifier = new PdfVerify();
        int result = verifier.VerifySignature(signed, field.FieldName);
        Console.WriteLine(result == -1 ? "Verification failed: " + verifier.ErrorMessage : verifier.SignatureVerificationResult.Message);
        Console.WriteLine("Signed by: " + verifier.GetSignerName(signed, field.FieldName));
        return result == 2 ? 0 : 1;
    }
}
