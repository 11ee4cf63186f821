using System;
using System.Drawing;

namespace lorriRia.SigningEngine.PdfSigner
{
    /// <summary>
    /// Struct defining information for signature field generation.
    /// If CreateField is true, then FieldName is the name of the field to be created.
    /// If CreateField is false, then FieldName is the name of the field to be signed.
    /// </summary>
    public struct SignatureFieldInfo
    {
        /// <summary>
        /// Name of the signature field.
        /// 
        /// If CreateField is true, then FieldName is the name of the field to be created.
        /// If CreateField is false, then FieldName is the name of the field to be signed.
        /// </summary>
        public string FieldName;

        /// <summary>
        /// True to create a signature field, false to sign.
        /// </summary>
        public bool CreateField;

        /// <summary>
        /// Image to be used as the signature image.
        /// </summary>
        public Image SignatureImage;

        /// <summary>
        /// Settings for the signature image
        /// </summary>
        public SignatureImageOptions SignatureImageOption;

        /// <summary>
        /// Determines whether to sign or an add initials field.
        /// </summary>
        public SignatureActions SignatureAction;

        /// <summary>
        /// PageNo where image should go
        /// </summary>
        public int PageNo;

        /// <summary>
        /// Metric selected for field height and width.
        /// </summary>
        public Metrics Metric;

        /// <summary>
        /// StartingX refers to the lower leftmost bound of the rectangle
        /// </summary>
        public float StartingX;

        /// <summary>
        /// StartingY refers to the lower leftmost bound of the rectangle
        /// </summary>
        public float StartingY;

        /// <summary>
        /// ********************* REQUIRED *****************************
        /// Should be in the selected Metric indicated in the Metric selection.
        /// </summary>
        public float Width;

        /// <summary>
        /// ********************* REQUIRED *****************************
        /// Should be in the selected Metric indicated in the Metric selection.
        /// </summary>
        public float Height;

        /// <summary>
        /// Width of line after each signed field. 0 indicates no field line.
        /// </summary>
        public float LineWidth;

        /// <summary>
        /// Color of the signed field line.
        /// </summary>
        public LineColors LineColor;

        /// <summary>
        /// X coordinate for SRC rect in jpg
        /// </summary>
        public float OriginX;

        /// <summary>
        /// Y coordinate for SRC rect in jpg
        /// </summary>
        public float OriginY;

        /// <summary>
        /// Horizontal or vertical orientation, default is horizontal
        /// </summary>
        public Orientations Orientation;
    }


    /// <summary>
    /// Struct containing Signature, Authentication, and Verification data
    /// </summary>
    public struct SignatureInfo
    {
        /// <summary>
        /// Nullable so that an unset time reads as null instead of DateTime.MinValue.
        /// </summary>
        public System.DateTime? LastAuthenticatedDateTime;
        public string Name;
        public string R;
        public System.DateTime? M;
        public string Reason;
        public string Location;
        public string Type;
        /// <summary>
        /// A default SignatureInfo holds MismoSignatureTypes.None here; it is the only enum in this
        /// file with a named zero.
        /// </summary>
        public MismoSignatureTypes MismoSignatureType;
        public long Prop_AuthTime;
        /// <summary>
        /// PropAuthTypes has no zero member, so a default instance holds a value that matches no
        /// name.
        /// </summary>
        public PropAuthTypes PropAuthType;
        public string Filter;
        public string SubFilter;
        /// <summary>
        /// PdfSignExt2.PostSign sets this to the lowercase hex of PKCS7SHA1, two characters per
        /// byte.
        /// </summary>
        public string Contents;
        public string SignData;
        /// <summary>
        /// Kept as text, unlike the numeric entries PostSign reads from the field's ByteRange
        /// array.
        /// </summary>
        public string ByteRange;
        /// <summary>
        /// PostSign stores the encoded PKCS7 container here; these are the bytes it writes as hex
        /// into /Contents.
        /// </summary>
        public byte[] PKCS7SHA1;
    }


    /// <summary>
    /// Struct containing PDF MetaData information
    /// </summary>
    public struct MetaDataInfo
    {
        /// <summary>
        /// get/set the Author value.
        /// </summary>
        public string Author;

        /// <summary>
        /// get/set the Title value.
        /// </summary>
        public string Title;

        /// <summary>
        /// get/set the Subject value.
        /// </summary>
        public string Subject;

        /// <summary>
        /// get/set the Keywords value.
        /// </summary>
        public string KeyWords;

        /// <summary>
        /// get/set the Creator value.
        /// </summary>
        public string Creator;

        /// <summary>
        /// Producer of this PDF document.
        /// </summary>
        public string Producer;
    }


    /// <summary>
    /// The PdfSignExt2 constructor creates this with new, so every string starts as null.
    /// </summary>
    public struct MismoAuthDataInfo
    {
        public string AuthMethod;
        public string AuthPassword;
        public string AuthQuestion;
        public string AuthAnswer;
        public string SAMLResponse;
        public string TransactionId;
        /// <summary>
        /// CloakingMethods starts at 1, so a default instance holds 0, which names no hashing
        /// method.
        /// </summary>
        public CloakingMethods CloakingMethod;
        public string CloakedKeys;
        public string LocationMethod;
        public string HostIPAddress;
        public string HostDomainName;
        public string MACAddress;
        public string SignerEmailAddress;
    }


    /// <summary>
    /// The PdfSignExt2 constructor resets this, leaving both strings null.
    /// </summary>
    public struct SVInfo
    {
        public string Type;
        public string MismoNames;
    }


    /// <summary>
    /// The PdfSignExt2 constructor resets this, leaving the strings null, PreRelease false and V at
    /// zero.
    /// </summary>
    public struct PropBuildDataInfo
    {
        public string Name;
        public bool PreRelease;
        /// <summary>
        /// Kept as text; nothing here parses it or checks its format.
        /// </summary>
        public string Date;
        public string R;
        public int V;
    }


    /// <summary>
    /// Struct containing TSA server info
    /// </summary>
    public struct TSAInfo
    {
        /// <summary>
        /// TSA server URL for PDF digital signature.
        /// </summary>
        public string Server;

        /// <summary>
        /// Username credentials when makingRequest to TSA.
        /// </summary>
        public string Username;

        /// <summary>
        /// Password credentials when makingRequest to TSA.
        /// </summary>
        public string Password;
    }


    /// <summary>
    /// Struct containing certificate information
    /// </summary>
    public struct CertificateInformation
    {
        /// <summary>
        /// Name of the individual in the certificate.
        /// </summary>
        public string IssuedTo;

        /// <summary>
        /// Issuer of the digital certificate.
        /// </summary>
        public string Issuer;

        /// <summary>
        /// Thumbprint of the digital certificate.
        /// </summary>
        public string Thumbprint;

        /// <summary>
        /// Valid from date of the digital certificate.
        /// </summary>
        public DateTime NotBefore;

        /// <summary>
        /// Valid to date of the digital certificate.
        /// </summary>
        public DateTime NotAfter;

        /// <summary>
        /// Serial number of the digital certificate.
        /// </summary>
        public string SerialNumber;

        /// <summary>
        /// Version of the digital certificate.
        /// </summary>
        public int VersionNumber;

        /// <summary>
        /// Signature of the digital certificate.
        /// </summary>
        public string SignatureData;

        /// <summary>
        /// Signature algorithm used to generate the digital certificate.
        /// </summary>
        public string SignatureAlgorithm;

        /// <summary>
        /// Public key used to generate the digital certificate.
        /// </summary>
        public string PublicKeyData;

        /// <summary>
        /// Public key algorithm used to generate the digital certificate.
        /// </summary>
        public string PublicKeyAlgorithm;

        /// <summary>
        /// Raw digital certificate data.
        /// </summary>
        public string RawCertificateData;
    }


    /// <summary>
    /// Struct containing certificate verification details
    /// </summary>
    public struct CertificateVerificationDetails
    {
        /// <summary>
        /// Enumerated certificate verification result.
        /// </summary>
        public CertificateVerificationResults Result;

        /// <summary>
        /// Additional verification message, if required.
        /// </summary>
        public string Message;

        /// <summary>
        /// Digital Certificate Data
        /// </summary>
        public byte[] EncodedCertificateData;
    }


    /// <summary>
    /// Struct containing signature verification details
    /// </summary>
    public struct SignatureVerificationDetails
    {
        /// <summary>
        /// Signature verification result enumeration type.
        /// </summary>
        public SignatureVerificationResults Result;

        /// <summary>
        /// Additional verification message, if required.
        /// </summary>
        public string Message;

        /// <summary>
        /// Indicates signature and document revision of the signature field verified.
        /// </summary>
        public int Revision;

        /// <summary>
        /// Indicates total revisions of the signature field verified.
        /// </summary>
        public int TotalRevisions;
    }


    #region "Enumerations"

    /// <summary>
    /// Enumeration of colors when using Line Extension
    /// </summary>
    public enum LineColors : ushort
    {
        /// <summary>
        /// Color red
        /// </summary>
        Red = 1,
        /// <summary>
        /// Color blue
        /// </summary>
        Blue,
        /// <summary>
        /// Color green
        /// </summary>
        Green
    }


    /// <summary>
    /// Enumeration of image settings for signed fields.
    /// </summary>
    public enum SignatureImageOptions : ushort
    {
        /// <summary>
        /// Image on LHS
        /// </summary>
        ImageBesideDetails = 1,
        /// <summary>
        /// Image behind details
        /// </summary>
        ImageBehindDetails,
        /// <summary>
        /// Image fills boundary space (width x height)
        /// </summary>
        ImageOnly
    }


    /// <summary>
    /// Enumeration of measurement types when adding new PDF modules.
    /// </summary>
    public enum Metrics : ushort
    {
        /// <summary>
        /// Inches measurement
        /// </summary>
        Inches = 1,
        /// <summary>
        /// Millimeters measurement
        /// </summary>
        MM,
        /// <summary>
        /// Pixels measurement
        /// </summary>
        Pixels
    }


    /// <summary>
    /// Enumeration of certificate verification results.
    /// </summary>
    public enum CertificateVerificationResults
    {
        /// <summary>
        /// Certificate verification passed.
        /// </summary>
        VerificationPassed = 1,
        /// <summary>
        /// Certificate verification failed.
        /// </summary>
        VerificationFailed
    }


    /// <summary>
    /// Enumeration of signature verification results.
    /// </summary>
    public enum SignatureVerificationResults
    {
        /// <summary>
        /// Signature verification failed.
        /// </summary>
        SignatureInvalid = 1,
        /// <summary>
        /// Signature verification passed and the document has not been changed.
        /// </summary>
        SignatureValidDocumentNotChanged,
        /// <summary>
        /// Signature verification passed and the document shows evidence of change
        /// updates (i.e. after signing) but not invalidated.
        /// </summary>
        SignatureValidDocumentChanged
    }


    /// <summary>
    /// Enumeration of PDF Orientations
    /// </summary>
    public enum Orientations : ushort
    {
        /// <summary>
        /// A SignatureFieldInfo created with new holds 0 in Orientation, which matches neither
        /// member.
        /// </summary>
        LeftToRight = 1,
        RightToLeft = 2
    }


    /// <summary>
    /// Encapsulates cloaking types for extra authentication metadata where any key provided
    /// MUST equal the stated hash in Prop_AuthEvents.MISMOAuthenticationData.CloakedKeys.
    /// </summary>
    public enum CloakingMethods : ushort
    {
        /// <summary>
        /// Message-Digest algorithm 5 (MD5) is a widely used cryptographic hash function
        /// with a 128-bit hash value.
        /// </summary>
        MD5 = 1,
        /// <summary>
        /// SHA-1 (Secure Hash Algorithm 1) is a cryptographic hash function designed by
        /// the United States National Security Agency and is a U.S.Federal Information
        /// Processing Standard published by the United States NIST.
        /// SHA-1 produces a 160-bit (20-byte) hash value known as a message digest.
        /// </summary>
        SHA1,
        /// <summary>
        /// SHA-256 (Secure Hash Algorithm 256) is a cryptographic hash function
        /// producing a 256-bit (32-byte) hash value.
        /// </summary>
        SHA256
    }


    /// <summary>
    /// Enumeration of authentication types.
    /// </summary>
    public enum PropAuthTypes : ushort
    {
        /// <summary>
        /// Password authentication
        /// </summary>
        Password = 1,
        /// <summary>
        /// Question and answer authentication.
        /// </summary>
        QuestionAndAnswer,
        /// <summary>
        /// Security Assertion Markup Language authentication.
        /// </summary>
        SAML
    }


    /// <summary>
    /// Enumeration of MISMO signature types.
    /// </summary>
    public enum MismoSignatureTypes : ushort
    {
        /// <summary>
        /// Zero is named explicitly so that an unset MismoSignatureType reads as None.
        /// </summary>
        None = 0,
        ClickThrough = 1,
        /// <summary>
        /// Following ClickThrough = 1, this is implicitly 2 and DigitalCertificate is 3. Inserting
        /// a member here shifts both values.
        /// </summary>
        HandwrittenElectronic,
        DigitalCertificate
    }


    /// <summary>
    /// Enumerated action types for SetSignatureImages.
    /// </summary>
    public enum SignatureActions : ushort
    {
        /// <summary>
        /// User is Signing.
        /// </summary>
        Sign = 1,
        /// <summary>
        /// User is Initialing.
        /// </summary>
        Initials
    }
#endregion
}
