using System;

namespace Brinoto.Core.Secrets
{
    /// <summary>
    /// Credential text: a password, a user id, a subscription address or a configuration that
    /// carries them.
    /// </summary>
    /// <remarks>
    /// The value is read only through <see cref="Reveal"/>, so every place that puts it on the wire,
    /// on disk or into an engine is visible by name. <see cref="ToString"/> never shows it, which
    /// keeps it out of logs and string formatting by accident.
    /// </remarks>
    public sealed class Secret
    {
        private readonly string _value;

        /// <summary>The empty secret: no credential.</summary>
        public static readonly Secret Empty = new Secret(string.Empty);

        /// <param name="value">The credential; <c>null</c> is held as empty.</param>
        public Secret(string value)
        {
            _value = value ?? string.Empty;
        }

        /// <summary>True when no credential is held.</summary>
        public bool IsEmpty
        {
            get { return _value.Length == 0; }
        }

        /// <summary>The credential text itself. Never <c>null</c>.</summary>
        public string Reveal()
        {
            return _value;
        }

        /// <summary>A fixed placeholder: the value is never shown this way.</summary>
        public override string ToString()
        {
            return IsEmpty ? "(empty)" : "(secret)";
        }
    }
}
