using System;
using Brinoto.Core.Errors;

namespace Brinoto.Core.Updates
{
    /// <summary>
    /// Where a package may be downloaded from: the fixed update origin, over HTTPS, at an address
    /// that names the version offered. Redirects are never followed.
    /// </summary>
    public static class UpdateUrlPolicy
    {
        /// <summary>The update origin's host.</summary>
        private const string OriginHost = "downloads.example";

        /// <returns><c>null</c> when the address may be fetched; otherwise why not.</returns>
        public static BrinotoError Validate(string url, ProductVersion version)
        {
            Uri uri;
            if (string.IsNullOrEmpty(url) || !Uri.TryCreate(url, UriKind.Absolute, out uri))
            {
                return Refuse("The package address is not an absolute address.");
            }

            if (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                return Refuse("The package address does not use HTTPS.");
            }

            if (!string.Equals(uri.Host, OriginHost, StringComparison.OrdinalIgnoreCase))
            {
                return Refuse("The package address is not on the update origin.");
            }

            // A signed manifest for one version cannot point its package at another version's.
            if (uri.AbsolutePath.IndexOf(version.Text, StringComparison.Ordinal) < 0)
            {
                return Refuse("The package address does not name the version offered.");
            }

            return null;
        }

        /// <summary>The refusal for an origin that answers with a redirect.</summary>
        public static BrinotoError RejectRedirect()
        {
            return Refuse("The update origin answered with a redirect, which is not followed.");
        }

        private static BrinotoError Refuse(string detail)
        {
            return new BrinotoError(ErrorCode.UpdateSourceRefused, detail);
        }
    }
}
