using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Brinoto.Engines;

namespace Brinoto.Service.Engines
{
    /// <summary>
    /// Resolves engine executables and verifies them before they are ever started.
    ///
    /// <para>Resolution is deliberately narrow: the path is built from the descriptor's own
    /// components, each of which must be a plain file name, and the result must lie inside the
    /// engine root. The caller never supplies a path.</para>
    /// </summary>
    public sealed class EngineBinaryResolver
    {
        private readonly string _engineRoot;

        /// <summary>
        /// Creates a resolver for a specific engine root.
        /// </summary>
        public EngineBinaryResolver(string engineRoot)
        {
            if (string.IsNullOrEmpty(engineRoot))
            {
                throw new ArgumentException("An engine root is required.", "engineRoot");
            }

            // The root is made absolute once here, so later containment checks compare two full
            // paths rather than a relative root against a full candidate.
            _engineRoot = Path.GetFullPath(engineRoot);
        }

        /// <summary>
        /// The default engine root: an <c>engines</c> directory beside the running executable.
        /// </summary>
        public static EngineBinaryResolver CreateDefault()
        {
            // Location can be empty for assemblies loaded from bytes, in which case
            // GetDirectoryName yields null and the app domain's base directory is used instead.
            var baseDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)
                                ?? AppDomain.CurrentDomain.BaseDirectory;

            return new EngineBinaryResolver(Path.Combine(baseDirectory, "engines"));
        }

        /// <summary>
        /// The directory that every engine executable must live under.
        /// </summary>
        public string EngineRoot { get { return _engineRoot; } }

        /// <summary>
        /// Resolves a descriptor to its executable, refusing if the result would leave the root.
        /// </summary>
        public string Resolve(EngineDescriptor descriptor)
        {
            if (descriptor == null)
            {
                throw new ArgumentNullException("descriptor");
            }

            // Each component is checked on its own before combining, because Path.Combine discards
            // everything before a rooted component and would otherwise let one field replace the
            // root.
            RejectPathLikeName(descriptor.ExecutableFileName);
            RejectPathLikeName(descriptor.Version);
            RejectPathLikeName(descriptor.DirectoryName);

            // GetFullPath collapses any remaining relative segments, so the containment check
            // below sees the path the file system would actually open.
            var candidate = Path.GetFullPath(Path.Combine(_engineRoot, descriptor.DirectoryName,
                descriptor.Version, descriptor.ExecutableFileName));

            // This is a second guard behind the component checks: even if a component slipped
            // through, a result outside the root is refused before any file test.
            if (!IsInsideRoot(candidate))
            {
                throw new EngineBinaryException("The resolved engine path escapes the engine root and was refused.");
            }

            // Existence is checked only after containment, so no file outside the root is ever
            // probed.
            if (!File.Exists(candidate))
            {
                throw new EngineBinaryException(string.Format(
                    CultureInfo.InvariantCulture,
                    "The {0} executable is not installed. Expected it under the engines directory for version {1}.",
                    descriptor.DisplayName, descriptor.Version));
            }

            return candidate;
        }

        /// <summary>
        /// Verifies an executable against its pinned hash.
        ///
        /// <para>An empty <paramref name="expectedSha256"/> means the engine has no pinned hash yet.
        /// That is reported instead of failing, so unverified copies remain distinguishable from
        /// verified ones rather than being silently waved through.</para>
        /// </summary>
        public static EngineBinaryVerification Verify(string executablePath, string expectedSha256)
        {
            if (string.IsNullOrEmpty(executablePath))
            {
                throw new ArgumentException("An executable path is required.", "executablePath");
            }

            var actual = ComputeSha256(executablePath);

            // Null and empty both count as unpinned; the hash is still computed so the caller can
            // log or record the actual digest.
            if (string.IsNullOrEmpty(expectedSha256))
            {
                return new EngineBinaryVerification(false, actual, null);
            }

            // Only the expected value is trimmed and compared case-insensitively, because the
            // computed value is always lowercase hex with no whitespace.
            if (!string.Equals(actual, expectedSha256.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                // A mismatch throws rather than returning a result, so a caller cannot start a
                // mismatched binary by ignoring a flag.
                throw new EngineBinaryException("The engine binary does not match its pinned hash and was not executed.");
            }

            return new EngineBinaryVerification(true, actual, expectedSha256);
        }

        /// <summary>
        /// Computes the SHA-256 of a file.
        /// </summary>
        public static string ComputeSha256(string path)
        {
            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(path))
            {
                var hash = sha.ComputeHash(stream);
                var builder = new StringBuilder(hash.Length * 2);

                for (var index = 0; index < hash.Length; index++)
                {
                    // Two lowercase hex digits per byte, so a 32-byte digest becomes a
                    // 64-character string.
                    builder.Append(hash[index].ToString("x2", CultureInfo.InvariantCulture));
                }

                return builder.ToString();
            }
        }

        private static void RejectPathLikeName(string component)
        {
            if (string.IsNullOrEmpty(component))
            {
                throw new EngineBinaryException("An engine path component is empty.");
            }

            // The ".." test is on the substring, so a name such as "a..b" is also refused, not
            // only a bare parent reference.
            if (component.IndexOf('/') >= 0 || component.IndexOf('\\') >= 0
                || component.IndexOf(':') >= 0 || component.IndexOf("..", StringComparison.Ordinal) >= 0)
            {
                throw new EngineBinaryException(
                    "An engine path component contains a separator or a parent reference.");
            }

            if (component.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                throw new EngineBinaryException(
                    "An engine path component contains characters that are invalid in a file name.");
            }
        }

        private bool IsInsideRoot(string candidate)
        {
            // A trailing separator is forced so that a sibling such as "engines2" does not pass as
            // lying inside "engines".
            var root = _engineRoot.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // The comparison ignores case to match Windows path semantics, where differently cased
            // paths name the same file.
            return candidate.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// The result of verifying an engine binary.
    /// </summary>
    public sealed class EngineBinaryVerification
    {
        /// <summary>
        /// Creates a verification result.
        /// </summary>
        public EngineBinaryVerification(bool pinned, string actualSha256, string expectedSha256)
        {
            Pinned = pinned;
            ActualSha256 = actualSha256;
            ExpectedSha256 = expectedSha256;
        }

        /// <summary>
        /// Whether a pinned hash was available and matched.
        /// </summary>
        public bool Pinned { get; private set; }

        /// <summary>
        /// The binary's actual SHA-256.
        /// </summary>
        public string ActualSha256 { get; private set; }

        /// <summary>
        /// The hash the binary was matched against, or null when none was pinned.
        /// </summary>
        public string ExpectedSha256 { get; private set; }

        /// <summary>
        /// A trimmed digest suitable for logging.
        /// </summary>
        public string ShortDigest
        {
            // With a 64-character SHA-256 string this gives the first 12 characters; shorter
            // values are returned whole instead of making Substring throw.
            get { return ActualSha256.Length < 12 ? ActualSha256 : ActualSha256.Substring(0, 12); }
        }
    }

    /// <summary>
    /// Raised when an engine binary cannot be located, is outside the engine root, or fails
    /// verification.
    /// </summary>
    [Serializable]
    public class EngineBinaryException : Exception
    {
        /// <summary>
        /// Creates an exception without a message.
        /// </summary>
        public EngineBinaryException()
            : base()
        {
        }

        /// <summary>
        /// Creates an exception with a message.
        /// </summary>
        public EngineBinaryException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Creates an exception with a message and an inner exception.
        /// </summary>
        public EngineBinaryException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Creates an exception for serialization.
        /// </summary>
        protected EngineBinaryException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
        }
    }
}
