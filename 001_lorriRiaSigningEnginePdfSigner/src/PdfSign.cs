/*
 * Signs a PDF with a private key and certificate chain taken from PKCS#12 data, producing a
 * detached PKCS#7 signature built with SHA256 and given time-stamp server settings. Both SignPdf
 * overloads call Sign, which opens the PDF with iText and merges caller metadata into the Info and
 * XMP data. Sign then lays out the visible appearance and builds the signature dictionary, adding
 * MISMO entries from the Build* helpers. Finally it reserves space, hashes the covered byte ranges
 * and embeds the encoded signature. Signature, SignatureField and TSA must be assigned first; the
 * embedded values are written back into them and into PropBuildData, SV and MismoAuthData.
 * GetDictionaryValues reads an existing signature dictionary back into the same objects, and
 * failures surface as a null return with the text in ErrorMessage.
 */
using System;
using System.Collections;
using System.Security.Cryptography.X509Certificates;
using System.IO;
using iTextSharp.text.pdf;
using Org.BouncyCastle;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Security;
using System.Text;
using System.Collections.Generic;
using iTextSharp.text;
using iTextSharp.text.xml.xmp;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.Math;
using System.Globalization;
using System.util;

namespace lorriRia.SigningEngine.PdfSigner {
    public class PdfSign {
        /// <summary>
        /// Captured once per Sign call and reused for the appearance SignDate, the /M entry and the
        /// authentication-time difference, so all three carry the same instant.
        /// </summary>
        private DateTime m_signedDateTime;

        /// <summary>
        /// Holds the text of the latest failure. Helpers that return null or zero on error write
        /// here, and Sign rethrows it to abort. Nothing clears it on success, so it can still hold
        /// an older message.
        /// </summary>
        protected string m_errorMessage;
        protected MetaDataInfo m_metaData;
        /// <summary>
        /// Input secrets and host details for the MISMO auth dictionary. After a MISMO signing, the
        /// password or answer held here is its Base64 hash.
        /// </summary>
        protected MismoAuthDataInfo m_mismoAuthData;
        /// <summary>
        /// Both input and output: name, reason, location, MISMO type and auth data are read from
        /// it, and Sign writes back filter, type, resolved name, time, contents, byte range and the
        /// encoded signature.
        /// </summary>
        protected SignatureInfo m_signature;
        /// <summary>
        /// Placement, field name, image and image option for the visible signature; read on every
        /// Sign call.
        /// </summary>
        protected SignatureFieldInfo m_signatureField;

        protected PropBuildDataInfo m_propBuildData;
        /// <summary>
        /// Output only, like the build data above: filled while signing or by GetDictionaryValues.
        /// </summary>
        protected SVInfo m_sv;

        /// <summary>
        /// Server, user name and password passed to the PKCS#7 builder. Its fields are read on
        /// every signing, so it has to be assigned first.
        /// </summary>
        protected TSAInfo m_tsa;
        
        /// <summary>
        /// When non-blank, this text replaces the generated "Digitally signed by" text;
        /// whitespace-only counts as blank.
        /// </summary>
        protected string m_customText = string.Empty;

        /// <summary>
        /// Creates only the MISMO, build and SV holders. Signature, SignatureField, TSA and
        /// MetaData start null and are dereferenced during signing, so callers supply them first.
        /// </summary>
        public PdfSign() {
            m_errorMessage = string.Empty;
            m_mismoAuthData = new MismoAuthDataInfo();
            m_propBuildData = new PropBuildDataInfo();
            m_sv = new SVInfo();
        }

        #region "Properties"
          public SignatureInfo Signature {
            get { return m_signature; }
            set { m_signature = value; }
        }

         public SignatureFieldInfo SignatureField {
             get { return m_signatureField; }
             set { m_signatureField = value; }
         }

        /// <summary>
        /// Write-only; read only when Sign builds the appearance text.
        /// </summary>
        public string CustomText {
            set { m_customText = value; }
        }

        public MismoAuthDataInfo MismoAuthData {
            get { return m_mismoAuthData; }
            set { m_mismoAuthData = value; }
        }
        
        /// <summary>
        /// No setter: BuildPropBuildDictionary fills it during signing and GetDictionaryValues when
        /// reading, so callers only read results from it.
        /// </summary>
        public PropBuildDataInfo PropBuildData {
            get { return m_propBuildData; }
        }

        public SVInfo SV {
            get { return m_sv; }
        }

        public TSAInfo TSA {
            get { return m_tsa; }
            set { m_tsa = value; }
        }

        public MetaDataInfo MetaData {
            get { return m_metaData; }
            set { m_metaData = value; }
        }

        /// <summary>
        /// Meaningful after a method has returned null; it is not reset between calls.
        /// </summary>
        public string ErrorMessage {
            get { return m_errorMessage; }
        }       
        #endregion

        /// <summary>
        /// The "G" format gives the member name, e.g. ImageOnly. It falls back to the number when
        /// the value has no defined name.
        /// </summary>
        public string GetEnumName(Enum en) {
            string name = en.ToString("G");
            return name;
        }

        /// <summary>
        /// Reads the .pfx from disk and hands it to Sign. A null from Sign becomes an exception
        /// carrying m_errorMessage. That way this catch, like any other failure such as a missing
        /// or unreadable file, ends with ErrorMessage set and a null return.
        /// </summary>
        public byte[] SignPdf(byte[] pdfDoc, string signData, string ownerPassword, string pfxFilePath, string password, CertificateTypes certType, bool incrementalSave) {
            try {
                if (!File.Exists(pfxFilePath)) throw new Exception("The specified certificate file does not exist.");

                byte[] pfxData = File.ReadAllBytes(pfxFilePath);
                byte[] signed = Sign(pdfDoc, signData, ownerPassword, pfxData, password, certType, incrementalSave);
                if (signed == null) throw new Exception(m_errorMessage);
                return signed;
            } catch (Exception ex) {
                m_errorMessage = ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Same contract as the path overload, for certificate data already in memory; callers test
        /// for null and then read ErrorMessage.
        /// </summary>
        public byte[] SignPdf(byte[] pdfDoc, string signData, string ownerPassword, byte[] pfxData, string password, CertificateTypes certType, bool incrementalSave) {
            try {
                byte[] signed = Sign(pdfDoc, signData, ownerPassword, pfxData, password, certType, incrementalSave);
                if (signed == null) throw new Exception(m_errorMessage);
                return signed;
            } catch (Exception ex) {
                m_errorMessage = ex.Message;
                return null;
            }
        }
        
#region "Sign1"
/// <summary>
/// Performs the whole run in one pass. The order is fixed because iText freezes the signature
/// dictionary and the reserved /Contents size at PreClose; after that only the contents can be
/// filled in. Any exception, including a wrong password or an out-of-date certificate, is caught
/// and reported as null with m_errorMessage set. The memory stream and reader are closed in every
/// case.
/// </summary>
private byte[] Sign(byte[] pdfDoc, string signData, string openPassword, byte[] certData, string password, CertificateTypes certType, bool incrementalSave) {
    PdfReader reader = null;
    PdfStamper stamper = null;
    MemoryStream document = null;

    try {
                
        string alias = null;
        // Loads the PKCS#12 data with the given password; wrong passwords or damaged data throw
        // here and end the run through the catch.
        Pkcs12Store pk12 = new Pkcs12StoreBuilder().Build();
        pk12.Load(new MemoryStream(certData), password.ToCharArray());
        System.Collections.IEnumerator aliases = pk12.Aliases.GetEnumerator();

        // Takes the first alias that holds a private key. If none does, the loop leaves alias at
        // the last one enumerated, or null for an empty store.
        while (aliases.MoveNext()) {
            alias = (string)aliases.Current;
            if (pk12.IsKeyEntry(alias)) break;
        }
                
        // Key and chain are taken from the same alias, so the private key and its certificate
        // chain come from one entry.
        AsymmetricKeyParameter pk = pk12.GetKey(alias).Key;
        X509CertificateEntry[] ce = pk12.GetCertificateChain(alias);
        X509CertificateEntry ceCertificate = pk12.GetCertificate(alias);
        // Checks only the signer certificate's validity period against the local clock. A
        // certificate outside it throws; the other chain entries are not checked here.
        ceCertificate.Certificate.CheckValidity(DateTime.Now);

        // Converts the store entries, in the store's order, into the certificate array that both
        // SetCrypto and the PKCS#7 builder take.
        Org.BouncyCastle.X509.X509Certificate[] chain = new Org.BouncyCastle.X509.X509Certificate[ce.Length];
        for (int k = 0; k < ce.Length; ++k) {
            chain[k] = ce[k].Certificate;
        }

        // An open password is passed as ASCII bytes, so characters outside ASCII are replaced with
        // '?' before iText sees them.
        if (string.IsNullOrEmpty(openPassword)) {
            reader = new PdfReader(pdfDoc);
        } else {
            reader = new PdfReader(pdfDoc, Encoding.ASCII.GetBytes(openPassword));
        }

        // Get current metadata from the original pdf. Get any updated metadata and add it.
        // Ensure the changes are written to the XML values.
        NullValueDictionary<string, string> metaData = GetMetaData(reader);

        // Create pdf document
        document = new MemoryStream();

        // Append mode writes the signature as an incremental update after the original bytes,
        // which leaves any earlier signatures in the file intact. The other branch rewrites the
        // whole file. Passing '\0' keeps the PDF version of the input.
        if (incrementalSave == true) {
            stamper = PdfStamper.CreateSignature(reader, document, '\0', null, true);
        } else {
            stamper = PdfStamper.CreateSignature(reader, document, '\0');
        }

        // Set document MetaData
        stamper.MoreInfo = metaData;
        // The XMP packet is built from the same merged dictionary, so Info and XMP metadata carry
        // the same values.
        stamper.XmpMetadata = GetXmpMetaData(metaData);

        PdfSignatureAppearance signatureAppearance = stamper.SignatureAppearance;
                
        m_signedDateTime = DateTime.Now;
        signatureAppearance.SignDate = m_signedDateTime;

        // Only non-empty values reach the appearance; the signature dictionary further down writes
        // Reason and Location regardless.
        if (m_signature.Reason != string.Empty) signatureAppearance.Reason = m_signature.Reason;
        if (m_signature.Location != string.Empty) signatureAppearance.Location = m_signature.Location;
        BaseColor color = null;

	    // Use 6 layer acrobat mode.
	    signatureAppearance.Acro6Layers = true;

        // A new field goes on PageNo with a rectangle given by its lower-left corner and size. For
        // example, StartingX 100, StartingY 50, Width 200 and Height 60 give corners (100,50) and
        // (300,110). Otherwise the name must be that of an existing signature field in the
        // document.
        if (m_signatureField.CreateField) {
            Rectangle rect = new Rectangle(m_signatureField.StartingX, m_signatureField.StartingY, m_signatureField.StartingX + m_signatureField.Width, m_signatureField.StartingY + m_signatureField.Height);
            signatureAppearance.SetVisibleSignature(rect, m_signatureField.PageNo, m_signatureField.FieldName);
        } else {
            if (m_signatureField.FieldName == string.Empty) throw new Exception("The name of the signature field was not provided.");
            signatureAppearance.SetVisibleSignature(m_signatureField.FieldName);
        }
                
        // Initials are forced to image-only, so no text is drawn with them. The bitmap is
        // re-encoded as PNG bytes, so iText receives encoded image data whatever the bitmap's
        // source format.
        if (m_signatureField.SignatureImage != null) {
            if (m_signatureField.SignatureAction == SignatureActions.Initials) m_signatureField.SignatureImageOption = SignatureImageOptions.ImageOnly;

            MemoryStream imageStream = new MemoryStream();
            m_signatureField.SignatureImage.Save(imageStream, System.Drawing.Imaging.ImageFormat.Png);
            iTextSharp.text.Image image = iTextSharp.text.Image.GetInstance(imageStream.ToArray());
                    
            // Image-only clears the layer-2 text and uses the image as the whole appearance; the
            // negative ImageScale asks iText to fit the image into the field rectangle.
            if (m_signatureField.SignatureImageOption == SignatureImageOptions.ImageOnly) {
                signatureAppearance.Layer2Text = string.Empty;
                signatureAppearance.Image = image;
                signatureAppearance.ImageScale = -1;
            } else {
                signatureAppearance.Render = PdfSignatureAppearance.SignatureRender.Description;
                signatureAppearance.RunDirection = PdfWriter.RUN_DIRECTION_LTR;
                // Custom text wins over generated text. Generated text is built only when a signer
                // name is present: a "Digitally signed by" line, a Date line in "yyyy.MM.dd
                // HH:mm:ss K" (K adds the UTC offset), then optional Reason and Location lines.
                // With neither custom text nor a name, Layer2Text is left untouched.
                if (m_customText != null && m_customText != string.Empty && m_customText.Trim() != "") {
                    signatureAppearance.Layer2Text = m_customText;
                } else {
                    if ((m_signature.Name != null) && (m_signature.Name != string.Empty) && (m_signature.Name.Trim() != "")) {
                        string text = string.Empty;
                        text = "Digitally signed by " + m_signature.Name + "\nDate: " + signatureAppearance.SignDate.ToString("yyyy.MM.dd HH:mm:ss K", CultureInfo.InvariantCulture);
                        if ((m_signature.Reason != null) && (m_signature.Reason != string.Empty) && (m_signature.Reason.Trim() != "")) text = text + "\nReason: " + m_signature.Reason;
                        if ((m_signature.Location != null) && (m_signature.Location != string.Empty) && (m_signature.Location.Trim() != "")) text = text + "\nLocation: " + m_signature.Location;
                        signatureAppearance.Layer2Text = text;
                    }
                }
                // ImageBehindDetails sets the image as the background under the text, and
                // ImageBesideDetails switches to GraphicAndDescription, which draws it beside the
                // text. Any other option leaves the image unused and shows text only.
                if (m_signatureField.SignatureImageOption == SignatureImageOptions.ImageBehindDetails) {
                    signatureAppearance.Image = image;
                } else if (m_signatureField.SignatureImageOption == SignatureImageOptions.ImageBesideDetails) {
                    signatureAppearance.Render = PdfSignatureAppearance.SignatureRender.GraphicAndDescription;
                    signatureAppearance.SignatureGraphic = image;
                }
            }
        } else {
            // Without an image the appearance is text-only, using the same custom-or-generated
            // rule as the image branch.
            signatureAppearance.Render = PdfSignatureAppearance.SignatureRender.Description;
            signatureAppearance.RunDirection = PdfWriter.RUN_DIRECTION_LTR;
            if (m_customText != null && m_customText != string.Empty && m_customText.Trim() != "") {
                signatureAppearance.Layer2Text = m_customText;
            } else {
                if ((m_signature.Name != null) && (m_signature.Name != string.Empty) && (m_signature.Name.Trim() != "")) {
                    string text = string.Empty;
                    text = "Digitally signed by " + m_signature.Name + "\nDate: " + signatureAppearance.SignDate.ToString("yyyy.MM.dd HH:mm:ss K", CultureInfo.InvariantCulture);
                    if ((m_signature.Reason != null) && (m_signature.Reason != string.Empty) && (m_signature.Reason.Trim() != "")) text = text + "\nReason: " + m_signature.Reason;
                    if ((m_signature.Location != null) && (m_signature.Location != string.Empty) && (m_signature.Location.Trim() != "")) text = text + "\nLocation: " + m_signature.Location;
                    signatureAppearance.Layer2Text = text;
                }
            }
        }
                
        // The name for /Name and the SV dictionary comes from Signature.Name when it is set.
        // Otherwise it is the certificate's simple name, read by loading the same .pfx bytes into
        // an X509Certificate2. The resolved name is then written back to Signature.Name.
        string commonName = string.Empty;
        if ((m_signature.Name == null) || (m_signature.Name == string.Empty) || (m_signature.Name.Trim() == "")) {
            X509Certificate2 objSigner = new X509Certificate2(certData, password);
            string cn = objSigner.Subject;
            if (cn != null) {
                commonName = objSigner.GetNameInfo(X509NameType.SimpleName, false);
            } else {
                commonName = null;
            }
            objSigner.Dispose();
        } else {
            commonName = m_signature.Name;
        }
                
		// Assigned to CryptoDictionary below, so these entries are written in place of the ones
		// iText would generate. Each value is also mirrored into m_signature so callers can see
		// what was embedded.
		PdfSignature dic = new PdfSignature(PdfName.AdobePpklite, PdfName.AdbePkcs7Detached);
        m_signature.Filter = "Adobe.PPKLite";
        m_signature.SubFilter = "adbe.pkcs7.detached";

        dic.Put(PdfName.Ft, PdfName.Sig);
        m_signature.Type = "Sig";

        dic.Put(PdfName.Name, new PdfString(commonName));
        m_signature.Name = commonName;

        dic.Put(PdfName.M, new PdfDate(m_signedDateTime));
        m_signature.M = m_signedDateTime;

        // Reason and Location are always written here, even when empty.
        dic.Put(PdfName.Location, new PdfString(m_signature.Location));
        dic.Put(PdfName.Reason, new PdfString(m_signature.Reason));

        // Add the captured signature data from the Topaz device.
        if (!string.IsNullOrEmpty(signData)) {
            // The caller's captured data is kept verbatim as one string inside its own nested
            // dictionary; nothing is added when it is null or empty.
            PdfDictionary topazSigBlob = new PdfDictionary();
            topazSigBlob.Put(new PdfName("SignatureData"), new PdfString(signData));
            dic.Put(new PdfName("TopazSignBlob"), topazSigBlob);
        }
                
        // MISMO entries are added only when a signature type is chosen. Each builder below returns
        // null after setting m_errorMessage, and the throws turn that into an aborted signing with
        // that message.
        if (m_signature.MismoSignatureType != MismoSignatureTypes.None) {
            // Add MISMO authentication here.
            long authTime = 0;

            // Prop_AuthTime is the whole number of seconds between the last authentication and
            // signing; authentication 90.7 seconds earlier gives 90. It is left out when no time
            // was given or when CalculateAuthTime returns 0, which happens when the last
            // authentication is not before the signing time.
            if (!m_signature.LastAuthenticatedDateTime.HasValue) {
                authTime = 0;
            } else {
                authTime = CalculateAuthTime(m_signature.LastAuthenticatedDateTime, m_signedDateTime);
            }

            if (authTime != 0) {
                dic.Put(new PdfName("Prop_AuthTime"), new PdfNumber(authTime));
                m_signature.Prop_AuthTime = authTime;
            }

            // Prop_AuthType and MISMO.SignatureType are written as PDF names, while
            // BuildMismoAuthDictionary writes AuthMethod as a string. GetDictionaryValues casts
            // each back with the matching type. A value outside the listed cases adds no entry.
            switch (m_signature.PropAuthType) {
                case PropAuthTypes.Password:
                    dic.Put(new PdfName("Prop_AuthType"), new PdfName("Password"));
                    break;
                case PropAuthTypes.QuestionAndAnswer:
                    dic.Put(new PdfName("Prop_AuthType"), new PdfName("QuestionAndAnswer"));
                    break;
                case PropAuthTypes.SAML:
                    dic.Put(new PdfName("Prop_AuthType"), new PdfName("SAML"));
                    break;
            }

            switch (m_signature.MismoSignatureType) {
                case MismoSignatureTypes.ClickThrough:
                    dic.Put(new PdfName("MISMO.SignatureType"), new PdfName("ClickThrough"));
                    break;
                case MismoSignatureTypes.DigitalCertificate:
                    dic.Put(new PdfName("MISMO.SignatureType"), new PdfName("DigitalCertificate"));
                    break;
                case MismoSignatureTypes.HandwrittenElectronic:
                    dic.Put(new PdfName("MISMO.SignatureType"), new PdfName("HandwrittenElectronic"));
                    break;
            }

            PdfDictionary propBuildDictionary = BuildPropBuildDictionary();
            if (propBuildDictionary == null) throw new Exception(m_errorMessage);
            // This call replaces the plain password or answer in MismoAuthData with its Base64
            // hash. Reusing the same MismoAuthData for a second signature therefore hashes the
            // already-hashed text.
            PdfDictionary mismoAuthDictionary = BuildMismoAuthDictionary();
            if (mismoAuthDictionary == null) throw new Exception(m_errorMessage);
            // The same resolved common name goes into the SV dictionary as MISMO.Names.
            PdfDictionary svDictionary = BuildSVDictionary(commonName);
            if (svDictionary == null) throw new Exception(m_errorMessage);

            dic.Put(new PdfName("Prop_Build"), propBuildDictionary);
            dic.Put(new PdfName("Mismo.Auth"), mismoAuthDictionary);
            dic.Put(PdfName.Sv, svDictionary);
        }

        signatureAppearance.CryptoDictionary = dic;
                
        // Room for the PKCS#7 beyond the .pfx's own size, a time-stamp token included.
        int contentEstimated = certData.Length + 8192;
                
        // The reserved hole is measured in file characters: each byte is written as two hex
        // digits, plus the enclosing < and >. A 3,000-byte .pfx therefore reserves 11,192 bytes
        // and a hole of 22,386 characters.
        NullValueDictionary<PdfName, int> exc = new NullValueDictionary<PdfName, int>();
        exc[PdfName.Contents] = contentEstimated * 2 + 2;
        // SetCrypto with no private key and SelfSigned only tells iText which chain and filter to
        // announce; the actual signature is computed below. PreClose writes everything except the
        // reserved hole and fixes /ByteRange.
        signatureAppearance.SetCrypto(null, chain, null, PdfSignatureAppearance.SelfSigned);
        signatureAppearance.PreClose(exc);
                
        PdfDictionary dicSig = new PdfDictionary();

        // RangeStream yields the bytes covered by /ByteRange, that is the whole output except the
        // hole. They are copied in 8 KB chunks into one array to be hashed.
        Stream s = signatureAppearance.RangeStream;
        MemoryStream ss = new MemoryStream();
        int read = 0;
        byte[] buff = new byte[8192];
        while ((read = s.Read(buff, 0, 8192)) > 0) {
            ss.Write(buff, 0, read);
        }
        byte[] b2 = ss.ToArray();
        ss.Close();
        byte[] encodedPKCS7 = null;
        // The signer gets the private key, the chain and SHA256, and is fed the range bytes. The
        // TSA values below are assigned before GetEncodedPKCS7 is called, with null or empty
        // values passed as empty strings.
        ModPdfPKCS7 sgn = new ModPdfPKCS7(pk, chain, null, "SHA256", false);
        sgn.Update(b2, 0, b2.Length);

        if (m_tsa.Server == string.Empty || m_tsa.Server == null || m_tsa.Server == "") {
            sgn.TSAServer = string.Empty;
        } else {
            sgn.TSAServer = m_tsa.Server;
        }

        if (m_tsa.Username == string.Empty || m_tsa.Username == null || m_tsa.Username == "") {
            sgn.TSAUsername = string.Empty;
        } else {
            sgn.TSAUsername = m_tsa.Username;
        }

        if (m_tsa.Password == string.Empty || m_tsa.Password == null || m_tsa.Password == "") {
            sgn.TSAPassword = string.Empty;
        } else {
            sgn.TSAPassword = m_tsa.Password;
        }

        encodedPKCS7 = sgn.GetEncodedPKCS7();

        // The encoded signature is copied into a zero-filled buffer of exactly the reserved size.
        // If it is longer than the reservation, Array.Copy throws and signing ends with null.
        byte[] paddedSig = new byte[contentEstimated];
        System.Array.Copy(encodedPKCS7, 0, paddedSig, 0, encodedPKCS7.Length);
                
        // Signature.Contents gets uppercase hex of the whole padded buffer, trailing zeros
        // included; GetDictionaryValues stores the same field in lowercase.
        string cSig = string.Empty;
        for (int k = 0; k < paddedSig.Length; ++k) {
            cSig = cSig + paddedSig[k].ToString("X2");
        }
        dicSig.Put(PdfName.Contents, new PdfString(paddedSig).SetHexWriting(true));

        m_signature.Contents = cSig;       
        // Only /Contents is supplied at Close. Its length matches what PreClose reserved because
        // of the padded buffer, and Close fills the hole and completes the output in document.
        signatureAppearance.Close(dicSig);

        // Get the byte range as a string.
        byte[] signed = document.ToArray();
        // The byte range is read back by reopening the signed bytes and looking up the field name.
        // If that lookup fails, ByteRange is empty but signing still succeeds. PKCS7SHA1 holds the
        // unpadded encoded signature.
        m_signature.ByteRange = GetByteRangeAsString(signed, m_signatureField.FieldName);
        m_signature.PKCS7SHA1 = encodedPKCS7;
        return signed;

    } catch (Exception ex) {
        m_errorMessage = ex.Message.ToString();
        return null;
    } finally {
        if (document != null) document.Close();
        if (reader != null) reader.Close();
    }
} 
#endregion

        /// <summary>
        /// Reopens a finished PDF, fetches the named field's signature dictionary and renders
        /// /ByteRange as space-separated numbers with a trailing space. For example, [0 840 23226
        /// 1500] becomes "0 840 23226 1500 ". Any failure, such as an unknown or unsigned field,
        /// yields an empty string.
        /// </summary>
        protected string GetByteRangeAsString(byte[] pdfDoc, string signatureFieldName) {
            PdfReader reader = null;
            try {
                reader = new PdfReader(pdfDoc);
                AcroFields acroFields = reader.AcroFields;
                PdfDictionary dic = acroFields.GetSignatureDictionary(signatureFieldName);
                PdfArray arr = (PdfArray)dic.Get(PdfName.Byterange);
                IList<PdfObject> byteRange = arr.ArrayList;
                string value = string.Empty;
                for (int i = 0; i < byteRange.Count; i++) {
                    value = value + byteRange[i].ToString() + " ";
                }
                return value;
            }catch {
                return string.Empty;
            } finally {
                if (reader != null) reader.Close();
            }
        }

        /// <summary>
        /// Same formatting for a byte range already in hand; an empty list gives an empty string.
        /// </summary>
        protected string GetByteRangeAsString(IList<PdfObject> byteRange) {
            string value = string.Empty;
            for (int i = 0; i < byteRange.Count; i++) {
                value = value + byteRange[i].ToString() + " ";
            }
            return value;
        }

        /// <summary>
        /// Unlike the string version, this checks that the field exists first and reports failure
        /// through m_errorMessage and a null return.
        /// </summary>
        protected IList<PdfObject> GetByteRangeAsArray(byte[] pdfDoc, string signatureFieldName) {
            PdfReader reader = null;
            try {
                reader = new PdfReader(pdfDoc);
                AcroFields fields = reader.AcroFields;
                IDictionary<string, AcroFields.Item> acroFields = fields.Fields;
                if(!acroFields.ContainsKey(signatureFieldName)) throw new Exception("The signature field name was not found in the document.");

                PdfDictionary dic = fields.GetSignatureDictionary(signatureFieldName);
                PdfArray arr = (PdfArray)dic.Get(PdfName.Byterange);
                return arr.ArrayList;
            }catch(Exception ex) {
                m_errorMessage = ex.Message.ToString();
                return null;
            } finally {
                if (reader != null) reader.Close();
            }
        }

        /// <summary>
        /// Returns whole seconds from the last authentication to signing, truncated. A null input
        /// or a last-auth time equal to or after the signing time throws. Both cases are caught,
        /// recorded in m_errorMessage and returned as 0, which Sign treats as "no auth time" while
        /// it keeps signing.
        /// </summary>
        protected long CalculateAuthTime(DateTime? lastAuthenticatedDateTime, DateTime signedDateTime) {
            try {
                DateTime lastAuthDate = (DateTime) lastAuthenticatedDateTime;
                if (lastAuthDate.CompareTo(signedDateTime) >= 0) throw new Exception("Last authenticated date and time is greater than signed date and time.");
                TimeSpan diff = signedDateTime.Subtract(lastAuthDate);
                return (long)diff.TotalSeconds;
            }catch(Exception ex) {
                m_errorMessage = ex.Message.ToString();
                return 0;
            }
        }

        /// <summary>
        /// GetAssemblyInfo records errors without throwing, so the dictionary may hold empty
        /// strings and V 0. The build entries are nested under /Filter inside a holder dictionary,
        /// the layout GetDictionaryValues expects when reading Prop_Build. R is also copied into
        /// Signature.R.
        /// </summary>
        protected PdfDictionary BuildPropBuildDictionary() {
            string name = string.Empty;
            string date = string.Empty;
            string rNumber = string.Empty;
            int vNumber = 0;
            try {
                GetAssemblyInfo(out name, out date, out rNumber, out vNumber);

                PdfDictionary propBuildDictionary = new PdfDictionary();
                propBuildDictionary.Put(new PdfName("Name"), new PdfName(name));
                m_propBuildData.Name = name;

                propBuildDictionary.Put(new PdfName("Date"), new PdfString(date));
                m_propBuildData.Date = date;

                propBuildDictionary.Put(new PdfName("PreRelease"), new PdfBoolean(false));
                m_propBuildData.PreRelease = false;

                propBuildDictionary.Put(PdfName.R, new PdfString(rNumber));
                m_propBuildData.R = rNumber;
                m_signature.R = rNumber;

                propBuildDictionary.Put(PdfName.V, new PdfNumber(vNumber));
                m_propBuildData.V = vNumber;

                PdfDictionary propBuildHolder = new PdfDictionary();
                propBuildHolder.Put(PdfName.Filter, propBuildDictionary);

                return propBuildHolder;
            }catch(Exception ex) {
                m_errorMessage = ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Writes AuthMethod, CloakingMethod and CloakedKeys. For Password or QuestionAndAnswer it
        /// adds the Base64 of the chosen hash of the UTF-8 secret: SHA256 gives 32 bytes and 44
        /// characters, SHA1 28 characters, MD5 24. With no matching cloaking method the secret is
        /// neither hashed nor written, and SAML adds no cloaked keys.
        /// </summary>
        protected PdfDictionary BuildMismoAuthDictionary() {
            try {
                PdfDictionary mismoAuthDictionary = new PdfDictionary();

                switch (m_signature.PropAuthType) {
                    case PropAuthTypes.Password:
                        mismoAuthDictionary.Put(new PdfName("AuthMethod"), new PdfString("Password"));
                        m_mismoAuthData.AuthMethod = "Password";
                        break;
                    case PropAuthTypes.QuestionAndAnswer:
                        mismoAuthDictionary.Put(new PdfName("AuthMethod"), new PdfString("QuestionAndAnswer"));
                        m_mismoAuthData.AuthMethod = "QuestionAndAnswer";
                        break;
                    case PropAuthTypes.SAML:
                        mismoAuthDictionary.Put(new PdfName("AuthMethod"), new PdfString("SAML"));
                        m_mismoAuthData.AuthMethod = "SAML";
                        break;
                }

                switch (m_mismoAuthData.CloakingMethod) {
                    case CloakingMethods.MD5:
                        mismoAuthDictionary.Put(new PdfName("CloakingMethod"), new PdfString("MD5"));
                        break;
                    case CloakingMethods.SHA1:
                        mismoAuthDictionary.Put(new PdfName("CloakingMethod"), new PdfString("SHA1"));
                        break;
                    case CloakingMethods.SHA256:
                        mismoAuthDictionary.Put(new PdfName("CloakingMethod"), new PdfString("SHA256"));
                        break;
                }

                switch (m_signature.PropAuthType) {
                    case PropAuthTypes.Password:
                        mismoAuthDictionary.Put(new PdfName("CloakedKeys"), new PdfString("AuthPassword"));
                        m_mismoAuthData.CloakedKeys = "AuthPassword";

                        // An empty password aborts with a message; otherwise the hash replaces the
                        // plain value in MismoAuthData.
                        if (m_mismoAuthData.AuthPassword == string.Empty) throw new Exception("Authentication method was set to Password but AuthPassword was not provided.");
                        byte[] authPasswordBytes = null;
                        authPasswordBytes = Encoding.UTF8.GetBytes(m_mismoAuthData.AuthPassword);

                        byte[] authPasswordHash = null;

                        switch (m_mismoAuthData.CloakingMethod) {
                            case CloakingMethods.MD5:
                                authPasswordHash = System.Security.Cryptography.MD5.Create().ComputeHash(authPasswordBytes);
                                mismoAuthDictionary.Put(new PdfName("AuthPassword"), new PdfString(Convert.ToBase64String(authPasswordHash)));
                                m_mismoAuthData.AuthPassword = Convert.ToBase64String(authPasswordHash);
                                break;
                            case CloakingMethods.SHA1:
                                authPasswordHash = System.Security.Cryptography.SHA1.Create().ComputeHash(authPasswordBytes);
                                mismoAuthDictionary.Put(new PdfName("AuthPassword"), new PdfString(Convert.ToBase64String(authPasswordHash)));
                                m_mismoAuthData.AuthPassword = Convert.ToBase64String(authPasswordHash);
                                break;
                            case CloakingMethods.SHA256:
                                authPasswordHash = System.Security.Cryptography.SHA256.Create().ComputeHash(authPasswordBytes);
                                mismoAuthDictionary.Put(new PdfName("AuthPassword"), new PdfString(Convert.ToBase64String(authPasswordHash)));
                                m_mismoAuthData.AuthPassword = Convert.ToBase64String(authPasswordHash);
                                break;
                        }
                        break;
                    case PropAuthTypes.QuestionAndAnswer:
                        mismoAuthDictionary.Put(new PdfName("CloakedKeys"), new PdfString("AuthAnswer"));
                        m_mismoAuthData.CloakedKeys = "AuthAnswer";

                        // Both the question and the answer must be non-empty. The question is
                        // stored as given, and only the answer is hashed.
                        if (m_mismoAuthData.AuthQuestion == string.Empty) throw new Exception("Authentication method was set to QuestionAndAnswer but AuthQuestion was not provided.");
                        if (m_mismoAuthData.AuthAnswer == string.Empty) throw new Exception("Authentication method was set to QuestionAndAnswer but AuthAnswer was not provided.");

                        byte[] authAnswerBytes = null;
                        authAnswerBytes = Encoding.UTF8.GetBytes(m_mismoAuthData.AuthAnswer);

                        byte[] authAnswerHash = null;

                        switch (m_mismoAuthData.CloakingMethod) {
                            case CloakingMethods.MD5:
                                mismoAuthDictionary.Put(new PdfName("AuthQuestion"), new PdfString(m_mismoAuthData.AuthQuestion));
                                authAnswerHash = System.Security.Cryptography.MD5.Create().ComputeHash(authAnswerBytes);
                                mismoAuthDictionary.Put(new PdfName("AuthAnswer"), new PdfString(Convert.ToBase64String(authAnswerHash)));
                                m_mismoAuthData.AuthAnswer = Convert.ToBase64String(authAnswerHash);
                                break;
                            case CloakingMethods.SHA1:
                                mismoAuthDictionary.Put(new PdfName("AuthQuestion"), new PdfString(m_mismoAuthData.AuthQuestion));
                                authAnswerHash = System.Security.Cryptography.SHA1.Create().ComputeHash(authAnswerBytes);
                                mismoAuthDictionary.Put(new PdfName("AuthAnswer"), new PdfString(Convert.ToBase64String(authAnswerHash)));
                                m_mismoAuthData.AuthAnswer = Convert.ToBase64String(authAnswerHash);
                                break;
                            case CloakingMethods.SHA256:
                                mismoAuthDictionary.Put(new PdfName("AuthQuestion"), new PdfString(m_mismoAuthData.AuthQuestion));
                                authAnswerHash = System.Security.Cryptography.SHA256.Create().ComputeHash(authAnswerBytes);
                                mismoAuthDictionary.Put(new PdfName("AuthAnswer"), new PdfString(Convert.ToBase64String(authAnswerHash)));
                                m_mismoAuthData.AuthAnswer = Convert.ToBase64String(authAnswerHash);
                                break;
                        }
                        break;
                    case PropAuthTypes.SAML:
                        break;
                }

                // These five descriptive entries are written as given for every auth type.
                mismoAuthDictionary.Put(new PdfName("LocationMethod"), new PdfString(m_mismoAuthData.LocationMethod));
                mismoAuthDictionary.Put(new PdfName("HostIPAddress"), new PdfString(m_mismoAuthData.HostIPAddress));
                mismoAuthDictionary.Put(new PdfName("HostDomainName"), new PdfString(m_mismoAuthData.HostDomainName));
                mismoAuthDictionary.Put(new PdfName("MACAddress"), new PdfString(m_mismoAuthData.MACAddress));
                mismoAuthDictionary.Put(new PdfName("SignerEmailAddress"), new PdfString(m_mismoAuthData.SignerEmailAddress));
                return mismoAuthDictionary;
            }catch(Exception ex) {
                m_errorMessage = ex.Message;
                return null;
            }
        }

        /// <summary>
        /// The SV /Type is written as a string rather than a name, and GetDictionaryValues reads it
        /// back as a PdfString.
        /// </summary>
        protected PdfDictionary BuildSVDictionary(string commonName) {
            try {
                PdfDictionary svDictionary = new PdfDictionary();
                svDictionary.Put(PdfName.TYPE, new PdfString("SV"));
                m_sv.Type = "SV";
                svDictionary.Put(new PdfName("MISMO.Names"), new PdfString(commonName));
                m_sv.MismoNames = commonName;
                return svDictionary;
            }catch(Exception ex) {
                m_errorMessage = ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Reverse of signing: copies an existing signature dictionary into Signature,
        /// MismoAuthData, PropBuildData and SV, taking the signed date from the caller. There is no
        /// catch here. Filter, SubFilter, Ft, Name, Location, Reason, Contents and ByteRange are
        /// required and cast directly, so a missing one throws to the caller. The MISMO, Prop_Build
        /// and SV blocks are read only when present.
        /// </summary>
        protected void GetDictionaryValues(iTextSharp.text.pdf.PdfDictionary dic, DateTime signedDate) {
            string name = string.Empty;
            // Get the filter and subfilter.
            PdfName filter = (PdfName)dic.Get(PdfName.Filter);
            // PdfName.ToString returns the name with its leading slash, which RemoveSlash strips,
            // so /Sig becomes Sig.
            m_signature.Filter = RemoveSlash(filter.ToString());

            PdfName subfilter = (PdfName)dic.Get(PdfName.Subfilter);
            m_signature.SubFilter = RemoveSlash(subfilter.ToString());

            PdfName type = (PdfName)dic.Get(PdfName.Ft);
            m_signature.Type = RemoveSlash(type.ToString());

            PdfString nameValue = (PdfString)dic.Get(PdfName.Name);
            m_signature.Name = RemoveSlash(nameValue.ToString());

            m_signature.M = signedDate;

            PdfString location = (PdfString)dic.Get(PdfName.Location);
            m_signature.Location = RemoveSlash(location.ToString());

            PdfString reason = (PdfString)dic.Get(PdfName.Reason);
            m_signature.Reason = RemoveSlash(reason.ToString());

            // An unrecognised signature type maps to None, whereas an unrecognised auth type below
            // leaves PropAuthType unchanged.
            PdfName mismoSignatureType = (PdfName)dic.Get(new PdfName("MISMO.SignatureType"));
            if (mismoSignatureType != null) {
                name = string.Empty;
                name = RemoveSlash(mismoSignatureType.ToString());
                switch (name) {
                    case "ClickThrough":
                        m_signature.MismoSignatureType = MismoSignatureTypes.ClickThrough;
                        break;
                    case "DigitalCertificate":
                        m_signature.MismoSignatureType = MismoSignatureTypes.DigitalCertificate;
                        break;
                    case "HandwrittenElectronic":
                        m_signature.MismoSignatureType = MismoSignatureTypes.HandwrittenElectronic;
                        break;
                    default:
                        m_signature.MismoSignatureType = MismoSignatureTypes.None;
                        break;
                }
            }

            PdfName propAuthType = (PdfName)dic.Get(new PdfName("Prop_AuthType"));
            if (propAuthType != null) {
                name = string.Empty;
                name = RemoveSlash(propAuthType.ToString());
                switch (name) {
                    case "Password":
                        m_signature.PropAuthType = PropAuthTypes.Password;
                        break;
                    case "QuestionAndAnswer":
                        m_signature.PropAuthType = PropAuthTypes.QuestionAndAnswer;
                        break;
                    case "SAML":
                        m_signature.PropAuthType = PropAuthTypes.SAML;
                        break;
                }
            }

            // The number is read through its text form; a value that does not parse as a long is
            // ignored.
            PdfObject propAuthTime = dic.Get(new PdfName("Prop_AuthTime"));
            if (propAuthTime != null) {
                name = string.Empty;
                name = propAuthTime.ToString();
                long authTime = 0;
                try {
                    authTime = Convert.ToInt64(name);
                    m_signature.Prop_AuthTime = authTime;
                } catch { }
            }

            PdfDictionary mismoAuthDictionary = (PdfDictionary)dic.Get(new PdfName("Mismo.Auth"));
            if (mismoAuthDictionary != null) {
                PdfString authMethod = (PdfString)mismoAuthDictionary.Get(new PdfName("AuthMethod"));
                m_mismoAuthData.AuthMethod = RemoveSlash(authMethod.ToString());

                PdfString cloakingMethod = (PdfString)mismoAuthDictionary.Get(new PdfName("CloakingMethod"));
                name = string.Empty;
                // Convert.ToString turns a missing entry into an empty string, so an absent
                // CloakingMethod matches no case and leaves the stored method alone.
                name = RemoveSlash(Convert.ToString(cloakingMethod));
                switch (name) {
                    case "MD5":
                        m_mismoAuthData.CloakingMethod = CloakingMethods.MD5;
                        break;
                    case "SHA1":
                        m_mismoAuthData.CloakingMethod = CloakingMethods.SHA1;
                        break;
                    case "SHA256":
                        m_mismoAuthData.CloakingMethod = CloakingMethods.SHA256;
                        break;
                }

                PdfString cloakedKeys = (PdfString)mismoAuthDictionary.Get(new PdfName("CloakedKeys"));
                name = string.Empty;
                // An absent CloakedKeys sets CloakedKeys to empty and reads no secret.
                name = RemoveSlash(Convert.ToString(cloakedKeys));
                m_mismoAuthData.CloakedKeys = name;
                switch (name) {
                    case "AuthPassword":
                        PdfString authPassword = (PdfString)mismoAuthDictionary.Get(new PdfName("AuthPassword"));
                        // These are the Base64 hashes written at signing, not the original
                        // secrets.
                        m_mismoAuthData.AuthPassword = RemoveSlash(authPassword.ToString());
                        break;
                    case "AuthAnswer":
                        PdfString authQuestion = (PdfString)mismoAuthDictionary.Get(new PdfName("AuthQuestion"));
                        PdfString authAnswer = (PdfString)mismoAuthDictionary.Get(new PdfName("AuthAnswer"));
                        m_mismoAuthData.AuthQuestion = RemoveSlash(authQuestion.ToString());
                        m_mismoAuthData.AuthAnswer = RemoveSlash(authAnswer.ToString());
                        break;
                }

                PdfString locationMethod = (PdfString)mismoAuthDictionary.Get(new PdfName("LocationMethod"));
                m_mismoAuthData.LocationMethod = RemoveSlash(locationMethod.ToString());

                PdfString hostIPAddress = (PdfString)mismoAuthDictionary.Get(new PdfName("HostIPAddress"));
                m_mismoAuthData.HostIPAddress = RemoveSlash(hostIPAddress.ToString());

                PdfString hostDomainName = (PdfString)mismoAuthDictionary.Get(new PdfName("HostDomainName"));
                m_mismoAuthData.HostDomainName = RemoveSlash(hostDomainName.ToString());

                PdfString macAddress = (PdfString)mismoAuthDictionary.Get(new PdfName("MACAddress"));
                m_mismoAuthData.MACAddress = RemoveSlash(macAddress.ToString());

                PdfString signerEmail = (PdfString)mismoAuthDictionary.Get(new PdfName("SignerEmailAddress"));
                m_mismoAuthData.SignerEmailAddress = RemoveSlash(signerEmail.ToString());
            }

            // Prop_Build is read through its /Filter sub-dictionary, mirroring
            // BuildPropBuildDictionary; PreRelease and V come back as a boolean and an int.
            PdfDictionary propBuildDictionary = (PdfDictionary)dic.Get(new PdfName("Prop_Build"));
            if (propBuildDictionary != null) {
                PdfDictionary histories = (PdfDictionary)propBuildDictionary.Get(PdfName.Filter);

                PdfName pdfName = (PdfName)histories.Get(new PdfName("Name"));
                m_propBuildData.Name = RemoveSlash(pdfName.ToString());

                PdfString pdfDate = (PdfString)histories.Get(new PdfName("Date"));
                m_propBuildData.Date = RemoveSlash(pdfDate.ToString());

                PdfBoolean preRelease = (PdfBoolean)histories.Get(new PdfName("PreRelease"));
                m_propBuildData.PreRelease = preRelease.BooleanValue;

                PdfString rNumber = (PdfString)histories.Get(PdfName.R);
                m_propBuildData.R = RemoveSlash(rNumber.ToString());

                PdfNumber vNumber = (PdfNumber)histories.Get(PdfName.V);
                m_propBuildData.V = vNumber.IntValue;
            }

            PdfDictionary svDictionary = (PdfDictionary)dic.Get(PdfName.Sv);
            if (svDictionary != null) {
                PdfString typeString = (PdfString)svDictionary.Get(PdfName.TYPE);
                m_sv.Type = RemoveSlash(typeString.ToString());

                PdfString mismoNames = (PdfString)svDictionary.Get(new PdfName("MISMO.Names"));
                m_sv.MismoNames = RemoveSlash(mismoNames.ToString());
            }

            // Contents is the padded signature exactly as stored in the file. It is hex-encoded in
            // lowercase and also kept as raw bytes in PKCS7SHA1, trailing padding included.
            PdfString cryptoContent = (PdfString)dic.Get(PdfName.Contents);
            byte[] bt = cryptoContent.GetBytes();
            string cSig = string.Empty;
            for (int k = 0; k < bt.Length; ++k) {
                cSig = cSig + bt[k].ToString("X2");
            }
            m_signature.Contents = cSig.ToLower();
            
            PdfArray byteRangePDFArray = (PdfArray)dic.Get(PdfName.Byterange);
            IList<PdfObject> byteRange = byteRangePDFArray.ArrayList;
            m_signature.ByteRange = GetByteRangeAsString(byteRange);
            m_signature.PKCS7SHA1 = bt;
        }

        /// <summary>
        /// Parses a PDF date laid out as D:YYYYMMDDHHmmSS, taking fixed positions after the
        /// two-character prefix. Any time-zone suffix is ignored, and the result has an unspecified
        /// DateTimeKind. A string that is too short or not numeric returns the current local time
        /// instead of failing.
        /// </summary>
        protected DateTime GetSignedDate(string dt) {
            try {
                int year = Convert.ToInt32(dt.Substring(2, 4));
                int month = Convert.ToInt32(dt.Substring(6, 2));
                int day = Convert.ToInt32(dt.Substring(8, 2));
                int hour = Convert.ToInt32(dt.Substring(10, 2));
                int min = Convert.ToInt32(dt.Substring(12, 2));
                int sec = Convert.ToInt32(dt.Substring(14, 2));
                DateTime signedDate = new DateTime(year, month, day, hour, min, sec);
                return signedDate;
            }catch {
                return DateTime.Now;
            }
        }

        /// <summary>
        /// Merges caller metadata with the document's Info dictionary. Each non-empty MetaData
        /// field overwrites the matching Info key, and each empty one is filled from the document,
        /// or set to null when the key is absent. After signing, MetaData therefore reflects what
        /// the file carries. KeyWords maps to the Info key Keywords, and failure sets
        /// m_errorMessage and returns null.
        /// </summary>
        protected NullValueDictionary<string, string> GetMetaData(PdfReader reader) {
            try {
                NullValueDictionary<string, string> metaData = new NullValueDictionary<string, string>();
                metaData = (NullValueDictionary<string, string>)reader.Info;
                string value = null;

                if (!string.IsNullOrEmpty(m_metaData.Author)) {
                    metaData["Author"] = m_metaData.Author;
                }else {
                    value = null;
                    metaData.TryGetValue("Author", out value);
                    m_metaData.Author = value;
                }

                if (!string.IsNullOrEmpty(m_metaData.Title)) {
                    metaData["Title"] = m_metaData.Title;
                }else {
                    value = null;
                    metaData.TryGetValue("Title", out value);
                    m_metaData.Title = value;
                }

                if (!string.IsNullOrEmpty(m_metaData.Subject)) {
                    metaData["Subject"] = m_metaData.Subject;
                }else {
                    value = null;
                    metaData.TryGetValue("Subject", out value);
                    m_metaData.Subject = value;
                }

                if (!string.IsNullOrEmpty(m_metaData.KeyWords)) {
                    metaData["Keywords"] = m_metaData.KeyWords;
                }else {
                    value = null;
                    metaData.TryGetValue("Keywords", out value);
                    m_metaData.KeyWords = value;
                }

                if (!string.IsNullOrEmpty(m_metaData.Producer)) {
                    metaData["Producer"] = m_metaData.Producer;
                }else {
                    value = null;
                    metaData.TryGetValue("Producer", out value);
                    m_metaData.Producer = value;
                }

                if (!string.IsNullOrEmpty(m_metaData.Creator)) {
                    metaData["Creator"] = m_metaData.Creator;
                }else {
                    value = null;
                    metaData.TryGetValue("Creator", out value);
                    m_metaData.Creator = value;
                }
                return metaData;
            }catch(Exception ex) {
                m_errorMessage = ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Serialises the merged Info dictionary as an XMP packet. The writer is closed before
        /// ToArray so the packet is complete, and nulled so the finally block does not close it
        /// twice. Failure returns null with m_errorMessage set.
        /// </summary>
        protected byte[] GetXmpMetaData(NullValueDictionary<string, string> metaData) {
            MemoryStream xmpStream = null;
            XmpWriter xmpWriter = null;

            try {
                xmpStream = new MemoryStream();
                xmpWriter = new XmpWriter(xmpStream, metaData);
                xmpWriter.Close();
                xmpWriter = null;
                return xmpStream.ToArray();
            }catch(Exception ex) {
                m_errorMessage = ex.Message;
                return null;
            } finally {
                if (xmpWriter != null) xmpWriter.Close();
                if (xmpStream != null) xmpStream.Close();
            }
        }

        /// <summary>
        /// Strips one leading '/', as PdfName.ToString produces; other text passes through
        /// unchanged. A null input makes StartsWith throw, and the catch returns the null as is.
        /// </summary>
        protected string RemoveSlash(string input) {
            string response = string.Empty;
            string ch = "/";
            try {
                if (input.StartsWith(ch)) {
                    response = input.Substring(1);
                } else {
                    response = input;
                }
                return response;
            } catch {
                return input;
            }
        }

        /// <summary>
        /// Returns the assembly name, last write date and file version number.
        /// </summary>
        private void GetAssemblyInfo(out string asmName, out string lastWriteDateTime, out string rNumber, out int vNumber) {
            asmName = string.Empty;
            lastWriteDateTime = string.Empty;
            rNumber = string.Empty;
            vNumber = 0;
            try {
                // CodeBase is a file URI. The name comes from its last segment without the
                // extension, and the URI is turned into a local path for the file-time and version
                // lookups.
                string filePath = System.Reflection.Assembly.GetExecutingAssembly().CodeBase;
                // Remove ext - e.g. .dll or .exe
                asmName = System.IO.Path.GetFileNameWithoutExtension(filePath);
                filePath = new Uri(filePath).LocalPath;
                FileInfo fi = new FileInfo(filePath);
                // Seven fractional digits, invariant culture, UTC.
                lastWriteDateTime = fi.LastWriteTimeUtc.ToString("yyyy-MM-dd HH:mm:ss.fffffff", CultureInfo.InvariantCulture);
                string fileVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(filePath).FileVersion;
                int periodIndex, secondIndex;
                string first, second;
                int number = 0;

                // R packs the first two numeric parts of FileVersion as major << 16 plus minor,
                // printed as eight hex digits; major 2 and minor 5 give 0x00020005. A version with
                // fewer than two dots, a missing FileVersion or non-numeric parts throws. The
                // error is recorded without rethrowing, leaving the outputs at their defaults or
                // partly filled.
                periodIndex = fileVersion.IndexOf('.');
                first = fileVersion.Substring(0, periodIndex);
                secondIndex = fileVersion.IndexOf('.', periodIndex + 1);
                second = fileVersion.Substring(periodIndex + 1, secondIndex - periodIndex - 1);

                periodIndex = Convert.ToInt32(first);
                secondIndex = Convert.ToInt32(second);

                number = periodIndex;
                number <<= 16;
                number += secondIndex;
                rNumber = string.Format("0x{0:x8}", number);
                // V is 1 only when the whole lookup succeeded; otherwise it stays 0.
                vNumber = 1;
            }catch(Exception ex) {
                m_errorMessage = ex.Message;
            }
        }
    }
}
