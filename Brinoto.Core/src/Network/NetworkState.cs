using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Brinoto.Core.Network
{
    /// <summary>
    /// What a planned step answers to, written the same way by every process that speaks
    /// about it.
    /// </summary>
    public sealed class NetworkStateKey : IEquatable<NetworkStateKey>
    {
        /// <summary>
        /// The most characters a state scope may hold.
        /// </summary>
        public const int MaximumScopeLength = 200;

        private readonly NetworkStateKind _kind;
        private readonly string _scope;

        public NetworkStateKey(NetworkStateKind kind, string scope)
        {
            if (kind == NetworkStateKind.Unspecified)
            {
                throw new ArgumentException("A network state key needs a known kind.", "kind");
            }
            // Scope characters are limited and case-sensitive, so two spellings of the same scope
            // are two different keys.
            if (string.IsNullOrEmpty(scope))
            {
                throw new ArgumentException("A network state key needs a scope.", "scope");
            }
            if (scope.Length > MaximumScopeLength)
            {
                throw new ArgumentException("The network state scope is longer than the accepted maximum.", "scope");
            }

            // A scope holds letters, decimal digits, and a small set of separators.
            for (var i = 0; i < scope.Length; i++)
            {
                if (!IsAcceptableScopeCharacter(scope[i]))
                {
                    throw new ArgumentException("The network state scope contains a character that is not accepted.", "scope");
                }
            }

            _kind = kind;
            _scope = scope;
        }

        public NetworkStateKind Kind { get { return _kind; } }

        public string Scope { get { return _scope; } }

        /// <summary>The key written one way.</summary>
        public string Canonical
        {
            get
            {
                // The kind is written as its number, so renaming an enum member does not change
                // keys already written, but renumbering one does.
                return string.Format(CultureInfo.InvariantCulture, "{0}|{1}", (int)_kind, _scope);
            }
        }

        public bool Equals(NetworkStateKey other)
        {
            if (other == null) return false;
            return _kind == other._kind && string.Equals(_scope, other._scope, StringComparison.Ordinal);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as NetworkStateKey);
        }

        public override int GetHashCode()
        {
            // Follows Equals: kind and ordinal scope, the same inputs that decide equality.
            return (int)_kind * 397 ^ _scope.GetHashCode();
        }

        public override string ToString() { return Canonical; }

        private static bool IsAcceptableScopeCharacter(char value)
        {
            if (value >= 'a' && value <= 'z') return true;
            if (value >= 'A' && value <= 'Z') return true;
            if (value >= '0' && value <= '9') return true;
            switch (value)
            {
                case '%':
                case '-':
                case '.':
                case '/':
                case ':':
                case '=':
                case '_':
                case '{':
                case '}':
                    return true;
                default:
                    return false;
            }
        }
    }

    /// <summary>
    /// One observed or desired piece of the network's state, in a form a journal can hold.
    /// </summary>
    /// <remarks>
    /// <para>
    /// A state value is a set of named fields, or absence, or a value that could not be read.
    /// </para>
    /// <para>
    /// The canonical form is what the fingerprint is computed over. Field names are unique within
    /// one value and the rendering sorts them, so the order they were given in does not matter.
    /// </para>
    /// </remarks>
    public sealed class NetworkStateValue
    {
        public const int MaximumFieldNameLength = 40;
        public const int MaximumFieldValueLength = 256;
        public const int MaximumFieldCount = 32;

        /// <summary>The fingerprint of a value that could not be read. It matches nothing, including itself and Absent.</summary>
        public const string UnreadableFingerprint = "unreadable";

        /// <summary>The fingerprint of a value that is looked for and found to be absent.</summary>
        public const string AbsentFingerprint = "absent";

        private readonly NetworkStateAvailability _availability;
        private readonly List<NetworkStateField> _fields;
        private readonly string _canonical;
        private readonly string _fingerprint;

        private NetworkStateValue(NetworkStateAvailability availability, List<NetworkStateField> fields)
        {
            _availability = availability;
            _fields = fields;
            // The canonical text and fingerprint are built once from the final sorted field list;
            // the fields are never changed afterwards.
            _canonical = BuildCanonical(availability, fields);
            _fingerprint = BuildFingerprint(availability, _canonical);
        }

        /// <summary>A value the reader was denied or the surface did not answer for.</summary>
        public static NetworkStateValue Unreadable()
        {
            return new NetworkStateValue(NetworkStateAvailability.Unreadable, new List<NetworkStateField>());
        }

        /// <summary>Looked for and absent — no route to that destination, no address on that interface.</summary>
        public static NetworkStateValue Absent()
        {
            return new NetworkStateValue(NetworkStateAvailability.Absent, new List<NetworkStateField>());
        }

        /// <summary>A value with the named fields. Names must be unique and at least one field is required.</summary>
        public static NetworkStateValue Present(IEnumerable<NetworkStateField> fields)
        {
            if (fields == null) throw new ArgumentNullException("fields");

            var copy = new List<NetworkStateField>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var field in fields)
            {
                ValidateField(field);
                // Names are compared ordinally, and Present accepts only lower-case names, so a
                // repeated name is caught whatever case was meant.
                if (!seen.Add(field.Name))
                {
                    throw new ArgumentException("A network state value carries the same field name twice.", "fields");
                }
                copy.Add(field);
            }

            if (copy.Count == 0)
            {
                throw new ArgumentException("A present network state value needs at least one field. Use Absent() for state that does not exist.", "fields");
            }
            if (copy.Count > MaximumFieldCount)
            {
                throw new ArgumentException("A network state value carries more fields than the accepted maximum.", "fields");
            }

            // Sorted by ordinal name, so "b=2;a=1" and "a=1;b=2" give the same canonical text and
            // fingerprint.
            copy.Sort(CompareByName);
            return new NetworkStateValue(NetworkStateAvailability.Present, copy);
        }

        /// <summary>The same, given as name/value pairs.</summary>
        public static NetworkStateValue Present(params string[] namesAndValues)
        {
            if (namesAndValues == null) throw new ArgumentNullException("namesAndValues");
            if (namesAndValues.Length % 2 != 0)
            {
                throw new ArgumentException("Field names and values must be supplied in pairs.", "namesAndValues");
            }

            var fields = new List<NetworkStateField>();
            for (var i = 0; i < namesAndValues.Length; i += 2)
            {
                // A null name or value is passed on here and refused by ValidateField.
                fields.Add(new NetworkStateField(namesAndValues[i], namesAndValues[i + 1]));
            }
            return Present(fields);
        }

        public NetworkStateAvailability Availability { get { return _availability; } }

        public bool IsPresent { get { return _availability == NetworkStateAvailability.Present; } }

        public bool IsUnreadable { get { return _availability == NetworkStateAvailability.Unreadable; } }

        public IList<NetworkStateField> Fields { get { return _fields.AsReadOnly(); } }

        /// <summary>The rendering sorted by field name, which a fingerprint is computed over.</summary>
        public string Canonical { get { return _canonical; } }

        /// <summary>
        /// A digest of the canonical form, so the journal carries one short identity per side instead
        /// of every field.
        /// </summary>
        public string Fingerprint { get { return _fingerprint; } }

        /// <summary>The value of the named field, or null when there is none.</summary>
        public string Find(string name)
        {
            for (var i = 0; i < _fields.Count; i++)
            {
                if (string.Equals(_fields[i].Name, name, StringComparison.Ordinal)) return _fields[i].Value;
            }
            return null;
        }

        /// <summary>
        /// True when the two describe the same state. Decisions compare fingerprints, not the
        /// objects, because a value read back out of a journal is a different object that describes
        /// the state it was written about.
        /// </summary>
        public bool Matches(NetworkStateValue other)
        {
            if (other == null) return false;
            // An unreadable value matches nothing, even another unreadable value, though both
            // carry the same fingerprint string.
            if (_availability == NetworkStateAvailability.Unreadable || other._availability == NetworkStateAvailability.Unreadable)
            {
                return false;
            }
            // Absent matches only Absent, since a present value's fingerprint is 64 hex digits and
            // can never equal "absent".
            return string.Equals(_fingerprint, other._fingerprint, StringComparison.Ordinal);
        }

        public override string ToString() { return _canonical; }

        /// <summary>
        /// Field names a value may never carry, because they name credential material.
        /// </summary>
        /// <remarks>
        /// Matching is by substring rather than equality, so a longer name that holds one of these
        /// is refused too.
        /// </remarks>
        private static readonly string[] ForbiddenFieldNames =
        {
            "password", "passwd", "secret", "token", "credential", "uuid", "privatekey",
            "psk", "pbk", "apikey", "authorization", "subscription", "shortid", "userinfo",
        };

        private static void ValidateField(NetworkStateField field)
        {
            if (field == null)
            {
                throw new ArgumentException("A network state field is null.", "fields");
            }
            // Names are checked before values, so a field that is wrong on both counts is reported
            // for its name.
            if (string.IsNullOrEmpty(field.Name) || field.Name.Length > MaximumFieldNameLength)
            {
                throw new ArgumentException("A network state field name is empty or longer than the accepted maximum.", "fields");
            }
            // The value's length is bounded like the name's.
            if (field.Value == null || field.Value.Length > MaximumFieldValueLength)
            {
                throw new ArgumentException("A network state field value is null or longer than the accepted maximum.", "fields");
            }
            for (var i = 0; i < field.Name.Length; i++)
            {
                var c = field.Name[i];
                var lower = c >= 'a' && c <= 'z';
                var digit = c >= '0' && c <= '9';
                if (!lower && !digit && c != '.')
                {
                    throw new ArgumentException("A network state field name must be lower case letters, digits, or a dot.", "fields");
                }
            }
            // Names are lower case by this point, so these lower-case entries match by simple
            // ordinal substring.
            for (var i = 0; i < ForbiddenFieldNames.Length; i++)
            {
                if (field.Name.IndexOf(ForbiddenFieldNames[i], StringComparison.Ordinal) >= 0)
                {
                    throw new ArgumentException("A network state field name suggests a credential. The journal holds network state only.", "fields");
                }
            }
            for (var i = 0; i < field.Value.Length; i++)
            {
                // Refusing control characters keeps line breaks and similar characters out of the
                // canonical text a fingerprint is built over.
                if (char.IsControl(field.Value[i]))
                {
                    throw new ArgumentException("A network state field value contains a control character.", "fields");
                }
            }
        }

        private static int CompareByName(NetworkStateField left, NetworkStateField right)
        {
            return string.CompareOrdinal(left.Name, right.Name);
        }

        private static string BuildCanonical(NetworkStateAvailability availability, List<NetworkStateField> fields)
        {
            // Absent and unreadable render as fixed words instead of a field list.
            if (availability == NetworkStateAvailability.Unreadable) return UnreadableFingerprint;
            if (availability == NetworkStateAvailability.Absent) return AbsentFingerprint;

            var builder = new StringBuilder();
            for (var i = 0; i < fields.Count; i++)
            {
                // Names cannot hold ';' or '=', so the names and the separators stay unambiguous.
                if (i > 0) builder.Append(';');
                builder.Append(fields[i].Name);
                builder.Append('=');
                builder.Append(fields[i].Value);
            }
            return builder.ToString();
        }

        private static string BuildFingerprint(NetworkStateAvailability availability, string canonical)
        {
            if (availability == NetworkStateAvailability.Unreadable) return UnreadableFingerprint;
            if (availability == NetworkStateAvailability.Absent) return AbsentFingerprint;

            using (var sha = SHA256.Create())
            {
                // UTF-8 without a byte order mark, so the same canonical text always hashes to the
                // same digest.
                var digest = sha.ComputeHash(new UTF8Encoding(false).GetBytes(canonical));
                var text = new StringBuilder(digest.Length * 2);
                for (var i = 0; i < digest.Length; i++)
                {
                    // 32 digest bytes become 64 lower-case hex characters.
                    text.Append(digest[i].ToString("x2", CultureInfo.InvariantCulture));
                }
                return text.ToString();
            }
        }
    }

    /// <summary>
    /// One named field of a <see cref="NetworkStateValue" />.
    /// </summary>
    public sealed class NetworkStateField
    {
        public NetworkStateField(string name, string value)
        {
            // No checks here; they run when the field is passed to NetworkStateValue.Present.
            Name = name;
            Value = value;
        }

        public string Name { get; private set; }

        public string Value { get; private set; }
    }
}
