using System;
using Brinoto.Core.Secrets;

namespace Brinoto.Engines
{
    /// <summary>
    /// An engine's configuration, engine-specific on purpose: the bridge produces this text,
    /// and nothing above it ever reads a field inside. Its content is a credential, so
    /// <see cref="Content"/> is a Secret and this type deliberately has no ToString that
    /// returns it (ADR-009).
    /// </summary>
    public sealed class EngineConfigDocument
    {
        public EngineConfigDocument(Secret content, ConfigDelivery delivery, string fileName, string safeSummary)
        {
            // Content and summary must be non-null, and the file name non-empty even when delivery
            // is not by file.
            if (content == null) throw new ArgumentNullException("content");
            if (string.IsNullOrEmpty(fileName)) throw new ArgumentException("A file name is required.", "fileName");
            if (safeSummary == null) throw new ArgumentNullException("safeSummary");

            Content = content;
            Delivery = delivery;
            FileName = fileName;
            SafeSummary = safeSummary;
        }

        public Secret Content { get; private set; }

        public ConfigDelivery Delivery { get; private set; }

        /// <summary>
        /// Used when <see cref="Delivery"/> is a file (ADR-019).
        /// </summary>
        public string FileName { get; private set; }

        /// <summary>
        /// Shape only, never a secret (ADR-009).
        /// </summary>
        public string SafeSummary { get; private set; }
    }
}
