using System;
using System.IO;
using System.Text;
using iTextSharp.text;
using iTextSharp.text.pdf;
using lorriRia.SigningEngine.PdfSigner;

// Helpers that make input PDFs and signers and read signed PDFs back.
static class Pdfs {
    public const string Password = "test";

    public static string Data(string file) {
        return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", file);
    }

    public static byte[] NewPdf() {
        MemoryStream ms = new MemoryStream();
        Document doc = new Document();
        PdfWriter.GetInstance(doc, ms);
        doc.Open();
        doc.Add(new Paragraph("Agreement to be signed."));
        doc.Close();
        return ms.ToArray();
    }

    public static byte[] WithEmptySignatureField(byte[] pdf, string name) {
        MemoryStream ms = new MemoryStream();
        PdfStamper stamper = new PdfStamper(new PdfReader(pdf), ms);
        PdfFormField field = PdfFormField.CreateSignature(stamper.Writer);
        field.FieldName = name;
        field.SetWidget(new Rectangle(100, 300, 300, 360), PdfAnnotation.HighlightInvert);
        field.Flags = PdfAnnotation.FLAGS_PRINT;
        stamper.AddAnnotation(field, 1);
        stamper.Close();
        return ms.ToArray();
    }

    public static PdfSign Signer(string fieldName) {
        PdfSign signer = new PdfSign();
        SignatureInfo signature = new SignatureInfo();
        signature.Reason = "Agreement";
        signature.Location = "Springfield";
        signer.Signature = signature;
        SignatureFieldInfo field = new SignatureFieldInfo();
        field.CreateField = true;
        field.FieldName = fieldName;
        field.PageNo = 1;
        field.StartingX = 100;
        field.StartingY = 100;
        field.Width = 200;
        field.Height = 60;
        signer.SignatureField = field;
        signer.MetaData = new MetaDataInfo();
        signer.TSA = new TSAInfo();
        return signer;
    }

    public static byte[] Sign(PdfSign signer, byte[] pdf, bool incremental) {
        byte[] signed = signer.SignPdf(pdf, null, null, Data("signer.pfx"), Password, CertificateTypes.SelfSigned, incremental);
        if (signed == null) throw new Exception(signer.ErrorMessage);
        return signed;
    }

    /// <summary>All decoded streams of the PDF as Latin-1 text, and the count of images.</summary>
    public static string Streams(byte[] pdf, out int images) {
        PdfReader reader = new PdfReader(pdf);
        StringBuilder text = new StringBuilder();
        images = 0;
        for (int i = 1; i < reader.XrefSize; i++) {
            PrStream stream = reader.GetPdfObject(i) as PrStream;
            if (stream == null) continue;
            if (PdfName.Image.Equals(stream.Get(PdfName.Subtype))) images++;
            else text.Append(Encoding.GetEncoding(28591).GetString(PdfReader.GetStreamBytes(stream)));
        }
        return text.ToString();
    }
}
