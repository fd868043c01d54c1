// Stand-in for WSE 3.0 (Microsoft.Web.Services3), which no package registry serves: the
// WS-Security header, written from what this project's code calls. Signing and encryption are
// plain stand-ins: the header carries the tokens and the references to them, nothing is signed
// or encrypted.
using System;
using System.Collections.ObjectModel;
using System.Xml;
using Microsoft.Web.Services3.Security.Tokens;

namespace Microsoft.Web.Services3.Security
{
    public class SecurityFault : Exception
    {
        public SecurityFault(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// An element of the security header besides the tokens.
    /// </summary>
    public abstract class SecurityElement
    {
        internal abstract XmlElement GetXml(XmlDocument document);
    }

    public class SecurityElementCollection : Collection<SecurityElement>
    {
    }

    /// <summary>
    /// Stands for data encrypted with the token that a key identifier names; it carries that key
    /// identifier and the reference to what it covers.
    /// </summary>
    public class EncryptedData : SecurityElement
    {
        private const string Namespace = "http://www.w3.org/2001/04/xmlenc#";

        public EncryptedData(SecurityToken token, string reference)
            : this(token.KeyIdentifierValue, reference)
        {
            Token = token;
        }

        internal EncryptedData(string keyIdentifier, string reference)
        {
            if (string.IsNullOrEmpty(keyIdentifier))
            {
                throw new ArgumentException("The token of encrypted data must have a key identifier.");
            }
            KeyIdentifier = keyIdentifier;
            Reference = reference;
        }

        public string KeyIdentifier { get; private set; }

        public string Reference { get; private set; }

        /// <summary>
        /// The token the key identifier names, once it is resolved.
        /// </summary>
        public SecurityToken Token { get; internal set; }

        internal override XmlElement GetXml(XmlDocument document)
        {
            XmlElement data = document.CreateElement("xenc", "EncryptedData", Namespace);
            XmlElement tokenReference = document.CreateElement("wsse", "SecurityTokenReference", UsernameToken.Namespace);
            tokenReference.AppendChild(document.CreateElement("wsse", "KeyIdentifier", UsernameToken.Namespace)).InnerText = KeyIdentifier;
            data.AppendChild(tokenReference);
            ((XmlElement)data.AppendChild(document.CreateElement("xenc", "DataReference", Namespace))).SetAttribute("URI", Reference);
            return data;
        }

        internal static EncryptedData Load(XmlElement element)
        {
            XmlNode identifier = element.SelectSingleNode(".//*[local-name()='KeyIdentifier']");
            XmlElement reference = (XmlElement)element.SelectSingleNode("*[local-name()='DataReference']");
            return new EncryptedData(identifier == null ? null : identifier.InnerText, reference == null ? null : reference.GetAttribute("URI"));
        }
    }

    /// <summary>
    /// Stands for a signature of the message made with a token; it carries the reference to it.
    /// </summary>
    public class MessageSignature : SecurityElement
    {
        private const string Namespace = "http://www.w3.org/2000/09/xmldsig#";

        public MessageSignature(SecurityToken token) : this("#" + token.Id)
        {
        }

        private MessageSignature(string tokenReference)
        {
            TokenReference = tokenReference;
        }

        public string TokenReference { get; private set; }

        internal override XmlElement GetXml(XmlDocument document)
        {
            XmlElement signature = document.CreateElement("ds", "Signature", Namespace);
            XmlElement tokenReference = document.CreateElement("wsse", "SecurityTokenReference", UsernameToken.Namespace);
            ((XmlElement)tokenReference.AppendChild(document.CreateElement("wsse", "Reference", UsernameToken.Namespace))).SetAttribute("URI", TokenReference);
            signature.AppendChild(document.CreateElement("ds", "KeyInfo", Namespace)).AppendChild(tokenReference);
            return signature;
        }

        internal static MessageSignature Load(XmlElement element)
        {
            XmlElement reference = (XmlElement)element.SelectSingleNode(".//*[local-name()='Reference']");
            return new MessageSignature(reference == null ? null : reference.GetAttribute("URI"));
        }
    }

    /// <summary>
    /// The wsse:Security header of a message.
    /// </summary>
    public class Security
    {
        private readonly SecurityTokenCollection _tokens = new SecurityTokenCollection();
        private readonly SecurityElementCollection _elements = new SecurityElementCollection();

        public SecurityTokenCollection Tokens
        {
            get { return _tokens; }
        }

        public SecurityElementCollection Elements
        {
            get { return _elements; }
        }

        /// <summary>
        /// The security header of the envelope, or null when it has none.
        /// </summary>
        internal static Security Load(SoapEnvelope envelope)
        {
            XmlElement header = envelope.HeaderElement("wsse", "Security", UsernameToken.Namespace, false);
            if (header == null)
            {
                return null;
            }
            Security security = new Security();
            foreach (XmlNode node in header.ChildNodes)
            {
                XmlElement element = node as XmlElement;
                if (element == null)
                {
                    continue;
                }
                switch (element.LocalName)
                {
                    case "UsernameToken":
                        security.Tokens.Add(new UsernameToken(element));
                        break;
                    case "Signature":
                        security.Elements.Add(MessageSignature.Load(element));
                        break;
                    case "EncryptedData":
                        security.Elements.Add(EncryptedData.Load(element));
                        break;
                }
            }
            return security;
        }

        /// <summary>
        /// Writes this header into the envelope, in place of any it had.
        /// </summary>
        internal void Write(SoapEnvelope envelope)
        {
            XmlElement old = envelope.HeaderElement("wsse", "Security", UsernameToken.Namespace, false);
            if (old != null)
            {
                old.ParentNode.RemoveChild(old);
            }
            XmlElement header = envelope.HeaderElement("wsse", "Security", UsernameToken.Namespace, true);
            foreach (SecurityToken token in _tokens)
            {
                header.AppendChild(token.GetXml(envelope));
            }
            foreach (SecurityElement element in _elements)
            {
                header.AppendChild(element.GetXml(envelope));
            }
        }
    }
}
