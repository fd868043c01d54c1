// Stand-in for WSE 3.0 (Microsoft.Web.Services3), which no package registry serves: security
// tokens, written from what this project's code calls. UsernameToken is real: the WS-Security
// password digest of nonce, created time and password, checked by the configured manager.
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;

namespace Microsoft.Web.Services3.Security.Tokens
{
    public abstract class SecurityToken
    {
        protected SecurityToken()
        {
            Id = "SecurityToken-" + Guid.NewGuid().ToString("D");
        }

        public string Id { get; set; }

        /// <summary>
        /// How messages refer to this token without carrying it.
        /// </summary>
        public KeyInfo UnattachedReference { get; set; }

        public abstract XmlElement GetXml(XmlDocument document);

        /// <summary>
        /// The key identifier that UnattachedReference gives, if any.
        /// </summary>
        internal string KeyIdentifierValue
        {
            get
            {
                if (UnattachedReference != null)
                {
                    foreach (KeyInfoClause clause in UnattachedReference)
                    {
                        SecurityTokenReference reference = clause as SecurityTokenReference;
                        if (reference != null && reference.KeyIdentifier != null)
                        {
                            return reference.KeyIdentifier.Value;
                        }
                    }
                }
                return null;
            }
        }
    }

    public enum PasswordOption
    {
        SendNone,
        SendHashed,
        SendPlainText
    }

    /// <summary>
    /// A WS-Security username token; with SendHashed only the digest of nonce, created time and
    /// password goes on the wire.
    /// </summary>
    public class UsernameToken : SecurityToken
    {
        public const string Namespace = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";
        public const string UtilityNamespace = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd";
        private const string Profile = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-username-token-profile-1.0#";
        private string _digest;
        private string _created;

        public UsernameToken(string username, string password, PasswordOption passwordOption)
        {
            Username = username;
            Password = password;
            PasswordOption = passwordOption;
            byte[] nonce = new byte[16];
            RandomNumberGenerator.Create().GetBytes(nonce);
            Nonce = Convert.ToBase64String(nonce);
            _created = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
            _digest = ComputeDigest(Nonce, _created, password);
        }

        public UsernameToken(XmlElement element)
        {
            XmlNamespaceManager ns = new XmlNamespaceManager(element.OwnerDocument.NameTable);
            ns.AddNamespace("wsse", Namespace);
            ns.AddNamespace("wsu", UtilityNamespace);
            string id = element.GetAttribute("Id", UtilityNamespace);
            if (id.Length > 0)
            {
                Id = id;
            }
            Username = Text(element.SelectSingleNode("wsse:Username", ns));
            Nonce = Text(element.SelectSingleNode("wsse:Nonce", ns));
            _created = Text(element.SelectSingleNode("wsu:Created", ns));
            XmlElement password = (XmlElement)element.SelectSingleNode("wsse:Password", ns);
            if (password == null)
            {
                PasswordOption = PasswordOption.SendNone;
            }
            else if (password.GetAttribute("Type") == Profile + "PasswordDigest")
            {
                PasswordOption = PasswordOption.SendHashed;
                _digest = password.InnerText;
            }
            else
            {
                PasswordOption = PasswordOption.SendPlainText;
                Password = password.InnerText;
            }
        }

        public string Username { get; private set; }

        /// <summary>
        /// The clear password: given, sent as plain text, or confirmed by the token manager.
        /// </summary>
        public string Password { get; internal set; }

        public PasswordOption PasswordOption { get; private set; }

        public string Nonce { get; private set; }

        private static string Text(XmlNode node)
        {
            return node == null ? null : node.InnerText;
        }

        private static string ComputeDigest(string nonce, string created, string password)
        {
            if (password == null)
            {
                return null;
            }
            byte[] nonceBytes = Convert.FromBase64String(nonce ?? string.Empty);
            byte[] rest = Encoding.UTF8.GetBytes((created ?? string.Empty) + password);
            byte[] all = new byte[nonceBytes.Length + rest.Length];
            nonceBytes.CopyTo(all, 0);
            rest.CopyTo(all, nonceBytes.Length);
            return Convert.ToBase64String(SHA1.Create().ComputeHash(all));
        }

        /// <summary>
        /// Whether the token proves the given password.
        /// </summary>
        internal bool Proves(string password)
        {
            switch (PasswordOption)
            {
                case PasswordOption.SendHashed:
                    return _digest != null && _digest == ComputeDigest(Nonce, _created, password);
                case PasswordOption.SendPlainText:
                    return Password == password;
                default:
                    return false;
            }
        }

        public override XmlElement GetXml(XmlDocument document)
        {
            XmlElement token = document.CreateElement("wsse", "UsernameToken", Namespace);
            token.SetAttribute("Id", UtilityNamespace, Id);
            token.AppendChild(document.CreateElement("wsse", "Username", Namespace)).InnerText = Username;
            if (PasswordOption != PasswordOption.SendNone)
            {
                XmlElement password = document.CreateElement("wsse", "Password", Namespace);
                bool hashed = PasswordOption == PasswordOption.SendHashed;
                password.SetAttribute("Type", Profile + (hashed ? "PasswordDigest" : "PasswordText"));
                password.InnerText = hashed ? _digest : Password;
                token.AppendChild(password);
            }
            token.AppendChild(document.CreateElement("wsse", "Nonce", Namespace)).InnerText = Nonce;
            token.AppendChild(document.CreateElement("wsu", "Created", UtilityNamespace)).InnerText = _created;
            return token;
        }
    }

    public class SecurityTokenCollection : Collection<SecurityToken>
    {
    }

    public class KeyIdentifier
    {
        public KeyIdentifier(string value)
        {
            Value = value;
        }

        public string Value { get; private set; }
    }

    /// <summary>
    /// A reference to a token by its key identifier.
    /// </summary>
    public class SecurityTokenReference : KeyInfoClause
    {
        public KeyIdentifier KeyIdentifier { get; set; }

        public override XmlElement GetXml()
        {
            XmlDocument document = new XmlDocument();
            XmlElement reference = document.CreateElement("wsse", "SecurityTokenReference", UsernameToken.Namespace);
            if (KeyIdentifier != null)
            {
                reference.AppendChild(document.CreateElement("wsse", "KeyIdentifier", UsernameToken.Namespace)).InnerText = KeyIdentifier.Value;
            }
            return reference;
        }

        public override void LoadXml(XmlElement element)
        {
            XmlNode identifier = element.SelectSingleNode("*[local-name()='KeyIdentifier']");
            KeyIdentifier = identifier == null ? null : new KeyIdentifier(identifier.InnerText);
        }
    }

    /// <summary>
    /// Checks incoming username tokens: AuthenticateToken gives the password the token must
    /// prove; null or a mismatch refuses the message.
    /// </summary>
    public class UsernameTokenManager
    {
        public UsernameTokenManager()
        {
        }

        public UsernameTokenManager(XmlNodeList configData)
        {
        }

        /// <summary>
        /// In this stub the default returns null, so Verify refuses every incoming username token
        /// unless a subclass overrides AuthenticateToken. The WSE 3.0 default instead checks the
        /// user name and password against Windows accounts.
        /// </summary>
        protected virtual string AuthenticateToken(UsernameToken token)
        {
            return null;
        }

        internal void Verify(UsernameToken token)
        {
            string password = AuthenticateToken(token);
            if (password == null || !token.Proves(password))
            {
                throw new Microsoft.Web.Services3.Security.SecurityFault(
                    string.Format("The security token of user \"{0}\" could not be authenticated.", token.Username));
            }
            token.Password = password;
        }
    }
}

namespace System.Security.Cryptography.Xml
{
    // The key information classes that the WSE assembly brings along with its tokens, so that
    // code importing both namespaces finds one EncryptedData, the WSE one.

    /// <summary>
    /// A clause of a KeyInfo.
    /// </summary>
    public abstract class KeyInfoClause
    {
        public abstract System.Xml.XmlElement GetXml();

        public abstract void LoadXml(System.Xml.XmlElement element);
    }

    /// <summary>
    /// The clauses that identify a key.
    /// </summary>
    public class KeyInfo : System.Collections.IEnumerable
    {
        /// <summary>
        /// This KeyInfo keeps only its list of clauses. The .NET class of the same name also has
        /// Id, Count, GetXml and LoadXml, which this stub lacks.
        /// </summary>
        private readonly System.Collections.ArrayList _clauses = new System.Collections.ArrayList();

        public void AddClause(KeyInfoClause clause)
        {
            _clauses.Add(clause);
        }

        public System.Collections.IEnumerator GetEnumerator()
        {
            return _clauses.GetEnumerator();
        }
    }
}
