using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Xml;
using Brinoto.Core.Errors;

namespace Brinoto.Core.Updates
{
    /// <summary>
    /// A release manifest as received, before anything in it is trusted: the signed bytes and the
    /// signature over them.
    /// </summary>
    public sealed class SignedUpdateManifest
    {
        internal SignedUpdateManifest(byte[] content, byte[] signature, BrinotoError error)
        {
            Content = content;
            Signature = signature;
            Error = error;
        }

        /// <summary>The manifest bytes the signature covers, or <c>null</c> when unreadable.</summary>
        internal byte[] Content { get; private set; }

        /// <summary>The RSA signature, or <c>null</c> when the document carries none.</summary>
        internal byte[] Signature { get; private set; }

        /// <summary>Why the document could not be read, or <c>null</c>.</summary>
        public BrinotoError Error { get; private set; }
    }

    /// <summary>
    /// Reads the release manifest document the update origin serves.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The document is a JSON object with two members: <c>manifest</c>, the manifest's UTF-8 JSON
    /// in base64, and <c>signature</c>, the base64 RSA signature (PKCS #1 v1.5, SHA-256) over
    /// exactly those bytes. Signing the encoded bytes rather than re-serialised JSON leaves no
    /// room for two readings of one document.
    /// </para>
    /// <para>
    /// The manifest is a JSON object: <c>version</c>, <c>releasedAt</c>, <c>releaseNotes</c>,
    /// <c>url</c>, <c>fileName</c>, <c>size</c> and <c>sha256</c>. Its members are read only after
    /// <see cref="UpdateReleasePolicy"/> has verified the signature.
    /// </para>
    /// </remarks>
    public static class UpdateManifestParser
    {
        /// <summary>Splits the document into the signed bytes and the signature. Never throws.</summary>
        public static SignedUpdateManifest Parse(string document)
        {
            if (string.IsNullOrEmpty(document))
            {
                return Refuse("The manifest document is empty.");
            }

            SignedDocument envelope = Read<SignedDocument>(Encoding.UTF8.GetBytes(document));
            if (envelope == null || string.IsNullOrEmpty(envelope.Manifest))
            {
                return Refuse("The manifest document is not a signed manifest.");
            }

            byte[] content = FromBase64(envelope.Manifest);
            if (content == null || content.Length == 0)
            {
                return Refuse("The manifest is not valid base64.");
            }

            // A missing signature is kept as null for the policy to refuse; a present but
            // malformed one is refused here.
            byte[] signature = null;
            if (!string.IsNullOrEmpty(envelope.Signature))
            {
                signature = FromBase64(envelope.Signature);
                if (signature == null)
                {
                    return Refuse("The manifest signature is not valid base64.");
                }
            }

            return new SignedUpdateManifest(content, signature, null);
        }

        /// <summary>Reads the manifest's members from verified bytes, or <c>null</c> when malformed.</summary>
        internal static ManifestFields ReadFields(byte[] content)
        {
            return Read<ManifestFields>(content);
        }

        private static SignedUpdateManifest Refuse(string detail)
        {
            return new SignedUpdateManifest(null, null, new BrinotoError(ErrorCode.UpdateManifestRejected, detail));
        }

        private static byte[] FromBase64(string value)
        {
            try
            {
                return Convert.FromBase64String(value);
            }
            catch (FormatException)
            {
                return null;
            }
        }

        private static T Read<T>(byte[] json) where T : class
        {
            try
            {
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(T));
                using (MemoryStream stream = new MemoryStream(json, false))
                {
                    return serializer.ReadObject(stream) as T;
                }
            }
            catch (SerializationException)
            {
                return null;
            }
            catch (XmlException)
            {
                return null;
            }
        }

        [DataContract]
        internal sealed class SignedDocument
        {
            [DataMember(Name = "manifest")]
            public string Manifest { get; set; }

            [DataMember(Name = "signature")]
            public string Signature { get; set; }
        }

        [DataContract]
        internal sealed class ManifestFields
        {
            [DataMember(Name = "version")]
            public string Version { get; set; }

            [DataMember(Name = "releasedAt")]
            public string ReleasedAt { get; set; }

            [DataMember(Name = "releaseNotes")]
            public string ReleaseNotes { get; set; }

            [DataMember(Name = "url")]
            public string Url { get; set; }

            [DataMember(Name = "fileName")]
            public string FileName { get; set; }

            [DataMember(Name = "size")]
            public long Size { get; set; }

            [DataMember(Name = "sha256")]
            public string Sha256 { get; set; }
        }
    }
}
