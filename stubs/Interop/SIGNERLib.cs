// Stand-in for the SIGNERLib COM signing component, which no registry serves; only the members
// PzpLibrary calls. It signs for real with SignedCms, using the certificate in the PKCS#12 file
// named by the SIGNER_PFX environment variable, with its password in SIGNER_PFX_PASSWORD.
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace SIGNERLib
{
    public enum SgAddSenderCertOptions
    {
        sgAddCertNone
    }

    public class SigVer
    {
        public string CfgSigningCertificateHashAlgorithmStr { get; set; }
        public string CfgSignatureHashAlgorithmStr { get; set; }
        public string CfgCodePageStr { get; set; }

        /// <summary>
        /// Detached PKCS#7 signature over the text in CfgCodePageStr, as Base64 in 76-character lines.
        /// </summary>
        public string SignDetached(string text, SgAddSenderCertOptions options)
        {
            string pfx = Environment.GetEnvironmentVariable("SIGNER_PFX");
            if (string.IsNullOrEmpty(pfx))
                throw new InvalidOperationException("SIGNER_PFX names no certificate file.");

            string oid;
            switch (CfgSignatureHashAlgorithmStr)
            {
                case "SHA-256": oid = "2.16.840.1.101.3.4.2.1"; break;
                case "SHA-1": oid = "1.3.14.3.2.26"; break;
                default: throw new NotSupportedException("Unsupported hash algorithm: " + CfgSignatureHashAlgorithmStr);
            }

            CmsSigner signer = new CmsSigner(new X509Certificate2(pfx, Environment.GetEnvironmentVariable("SIGNER_PFX_PASSWORD")));
            signer.DigestAlgorithm = new Oid(oid);
            if (options == SgAddSenderCertOptions.sgAddCertNone)
                signer.IncludeOption = X509IncludeOption.None;

            SignedCms cms = new SignedCms(new ContentInfo(Encoding.GetEncoding(CfgCodePageStr).GetBytes(text)), true);
            cms.ComputeSignature(signer);
            return Convert.ToBase64String(cms.Encode(), Base64FormattingOptions.InsertLineBreaks) + "\r\n";
        }
    }
}
