using Brinoto.Core.Secrets;

namespace Brinoto.Core.Profiles
{
    /// <summary>
    /// What a profile authenticates with. The user id and password are <see cref="Secret"/>s and
    /// start empty, never <c>null</c>.
    /// </summary>
    public sealed class ProfileCredentials
    {
        private Secret _userId = Secret.Empty;
        private Secret _password = Secret.Empty;

        /// <summary>The VLESS or VMess user id (a UUID).</summary>
        public Secret UserId
        {
            get { return _userId; }
            set { _userId = value ?? Secret.Empty; }
        }

        /// <summary>The Trojan or Shadowsocks password.</summary>
        public Secret Password
        {
            get { return _password; }
            set { _password = value ?? Secret.Empty; }
        }

        /// <summary>The Shadowsocks cipher, or the VMess security setting.</summary>
        public string EncryptionMethod { get; set; }

        /// <summary>The VMess alter id; 0 for AEAD.</summary>
        public int AlterId { get; set; }

        /// <summary>The VLESS flow control, such as <c>xtls-rprx-vision</c>.</summary>
        public string Flow { get; set; }
    }
}
