// Stand-in for WSE 3.0 (Microsoft.Web.Services3), which no package registry serves: policies,
// policy assertions and their security filters, written from what this project's code calls.
// A policy file holds extensions (name and type) and named policies; each element of a policy is
// created by its extension name and read with ReadXml. Protection is a plain stand-in: Protect
// puts a reference to the signing token into the security header, and AreRequirementsSatisfied
// checks that the token it names is there and referenced.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Xml;
using Microsoft.Web.Services3.Configuration;
using Microsoft.Web.Services3.Security;
using Microsoft.Web.Services3.Security.Tokens;

namespace Microsoft.Web.Services3.Design
{
    public class FilterCreationContext
    {
    }

    public enum MessageProtectionOrder
    {
        SignBeforeEncrypt,
        SignBeforeEncryptAndEncryptSignature,
        EncryptBeforeSign
    }

    public abstract class PolicyAssertion
    {
        public abstract SoapFilter CreateClientInputFilter(FilterCreationContext context);
        public abstract SoapFilter CreateClientOutputFilter(FilterCreationContext context);
        public abstract SoapFilter CreateServiceInputFilter(FilterCreationContext context);
        public abstract SoapFilter CreateServiceOutputFilter(FilterCreationContext context);

        public virtual IEnumerable<KeyValuePair<string, Type>> GetExtensions()
        {
            return null;
        }

        public abstract void ReadXml(XmlReader reader, IDictionary<string, Type> extensions);

        public abstract void WriteXml(XmlWriter writer);
    }

    /// <summary>
    /// What a message in one direction must carry: a signature when signatureOptions names any.
    /// </summary>
    public class MessageProtectionRequirements
    {
        public MessageProtectionRequirements()
        {
            SignatureOptions = "IncludeAddressing, IncludeTimestamp, IncludeSoapBody";
            EncryptBody = true;
        }

        public string SignatureOptions { get; set; }

        public bool EncryptBody { get; set; }

        private bool Signed
        {
            get { return !string.IsNullOrEmpty(SignatureOptions) && SignatureOptions != "None"; }
        }

        /// <summary>
        /// In this stub, signing only adds a MessageSignature that refers to signingToken, and only
        /// when SignatureOptions is set and not "None". It ignores encryptingToken, EncryptBody,
        /// requireDerivedKeys, order, requireSignatureConfirmation and the other tokens, so nothing
        /// is encrypted or cryptographically signed. WSE instead signs and encrypts the message
        /// parts that these requirements name.
        /// </summary>
        public void Protect(SoapEnvelope envelope, Microsoft.Web.Services3.Security.Security security, SecurityToken signingToken,
            SecurityToken encryptingToken, bool requireDerivedKeys, MessageProtectionOrder order, bool requireSignatureConfirmation,
            SecurityToken primarySignatureToken, SecurityToken endorsingToken, SecurityToken signatureConfirmationToken)
        {
            if (Signed)
            {
                security.Elements.Add(new MessageSignature(signingToken));
            }
        }

        /// <summary>
        /// The stub counts the requirements as met when signing isn't asked for, or when the token
        /// is of signingTokenType, sits in the header, and a MessageSignature there refers to "#"
        /// plus its Id. It ignores the encryption arguments, EncryptBody, order, derived keys and
        /// signature confirmation, and it checks no signature value. WSE instead checks that the
        /// message was actually signed and encrypted as required.
        /// </summary>
        public bool AreRequirementsSatisfied(SoapFilter filter, SoapEnvelope envelope, Microsoft.Web.Services3.Security.Security security,
            bool requireDerivedKeys, MessageProtectionOrder order, bool requireSignatureConfirmation, Type signingTokenType,
            Type encryptingTokenType, SecurityToken encryptingToken, SecurityToken signingToken)
        {
            if (!Signed)
            {
                return true;
            }
            if (signingToken == null || !signingTokenType.IsInstanceOfType(signingToken) || !security.Tokens.Contains(signingToken))
            {
                return false;
            }
            foreach (SecurityElement element in security.Elements)
            {
                MessageSignature signature = element as MessageSignature;
                if (signature != null && signature.TokenReference == "#" + signingToken.Id)
                {
                    return true;
                }
            }
            return false;
        }
    }

    /// <summary>
    /// A policy assertion about message security, with the attributes and the protection
    /// element that such assertions share.
    /// </summary>
    public abstract class SecurityPolicyAssertion : PolicyAssertion
    {
        protected SecurityPolicyAssertion()
        {
            ServiceActor = string.Empty;
            Request = new MessageProtectionRequirements();
            Response = new MessageProtectionRequirements();
        }

        public MessageProtectionOrder MessageProtectionOrder { get; set; }

        public bool RequireDerivedKeys { get; set; }

        public bool RequireSignatureConfirmation { get; set; }

        public string ServiceActor { get; set; }

        public MessageProtectionRequirements Request { get; private set; }

        public MessageProtectionRequirements Response { get; private set; }

        protected void ReadAttributes(XmlReader reader)
        {
            string value = reader.GetAttribute("messageProtectionOrder");
            if (!string.IsNullOrEmpty(value))
            {
                MessageProtectionOrder = (MessageProtectionOrder)Enum.Parse(typeof(MessageProtectionOrder), value);
            }
            RequireDerivedKeys = reader.GetAttribute("requireDerivedKeys") == "true";
            RequireSignatureConfirmation = reader.GetAttribute("requireSignatureConfirmation") == "true";
            ServiceActor = reader.GetAttribute("actor") ?? string.Empty;
        }

        /// <summary>
        /// Reads the protection element (request and response requirements), if it comes next.
        /// </summary>
        protected void ReadElements(XmlReader reader, IDictionary<string, Type> extensions)
        {
            if (reader.MoveToContent() != XmlNodeType.Element || reader.Name != "protection")
            {
                return;
            }
            XmlElement protection = (XmlElement)new XmlDocument().ReadNode(reader);
            foreach (XmlElement requirement in protection.SelectNodes("request|response"))
            {
                MessageProtectionRequirements target = requirement.Name == "request" ? Request : Response;
                target.SignatureOptions = requirement.GetAttribute("signatureOptions");
                target.EncryptBody = requirement.GetAttribute("encryptBody") == "true";
            }
        }

        protected void WriteAttributes(XmlWriter writer)
        {
            writer.WriteAttributeString("messageProtectionOrder", MessageProtectionOrder.ToString());
            writer.WriteAttributeString("requireDerivedKeys", RequireDerivedKeys ? "true" : "false");
            writer.WriteAttributeString("requireSignatureConfirmation", RequireSignatureConfirmation ? "true" : "false");
        }

        protected void WriteElements(XmlWriter writer)
        {
            writer.WriteStartElement("protection");
            foreach (KeyValuePair<string, MessageProtectionRequirements> requirement in new[]
                { new KeyValuePair<string, MessageProtectionRequirements>("request", Request), new KeyValuePair<string, MessageProtectionRequirements>("response", Response) })
            {
                writer.WriteStartElement(requirement.Key);
                writer.WriteAttributeString("signatureOptions", requirement.Value.SignatureOptions);
                writer.WriteAttributeString("encryptBody", requirement.Value.EncryptBody ? "true" : "false");
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }
    }

    /// <summary>
    /// Base of the security filters: the assertion they work for and its settings.
    /// </summary>
    public abstract class SecurityFilter : SoapFilter
    {
        protected readonly SecurityPolicyAssertion _assertion;
        protected readonly bool _client;

        protected SecurityFilter(SecurityPolicyAssertion assertion, bool client)
        {
            if (assertion == null)
            {
                throw new ArgumentNullException("assertion");
            }
            _assertion = assertion;
            _client = client;
        }

        public bool RequireDerivedKeys
        {
            get { return _assertion.RequireDerivedKeys; }
        }

        public bool RequireSignatureConfirmation
        {
            get { return _assertion.RequireSignatureConfirmation; }
        }

        public MessageProtectionOrder MessageProtectionOrder
        {
            get { return _assertion.MessageProtectionOrder; }
        }

        public string GetServiceActor(string soapNamespace)
        {
            return _assertion.ServiceActor;
        }

    }

    /// <summary>
    /// Base of the filters that write the security header of an outgoing message.
    /// </summary>
    public abstract class SendSecurityFilter : SecurityFilter
    {
        protected SendSecurityFilter(SecurityPolicyAssertion assertion, bool client) : base(assertion, client)
        {
        }

        public abstract void SecureMessage(SoapEnvelope envelope, Microsoft.Web.Services3.Security.Security security, MessageProtectionRequirements requirements);

        public override SoapFilterResult ProcessMessage(SoapEnvelope envelope)
        {
            Microsoft.Web.Services3.Security.Security security = new Microsoft.Web.Services3.Security.Security();
            SoapContext previous = SoapContext.Current;
            SoapContext.Current = envelope.Context;
            try
            {
                SecureMessage(envelope, security, _client ? _assertion.Request : _assertion.Response);
            }
            finally
            {
                SoapContext.Current = previous;
            }
            security.Write(envelope);
            return SoapFilterResult.Continue;
        }
    }

    /// <summary>
    /// Base of the filters that check the security header of an incoming message: username
    /// tokens are authenticated by the configured manager, references by key identifier are
    /// resolved against the filter's unattached tokens, then the assertion validates.
    /// </summary>
    public abstract class ReceiveSecurityFilter : SecurityFilter
    {
        protected ReceiveSecurityFilter(SecurityPolicyAssertion assertion, bool client) : base(assertion, client)
        {
        }

        internal abstract IEnumerable<SecurityToken> UnattachedTokens(SoapContext context);

        public abstract void ValidateMessageSecurity(SoapEnvelope envelope, Microsoft.Web.Services3.Security.Security security, MessageProtectionRequirements requirements);

        public override SoapFilterResult ProcessMessage(SoapEnvelope envelope)
        {
            Microsoft.Web.Services3.Security.Security security = Microsoft.Web.Services3.Security.Security.Load(envelope);
            SoapContext previous = SoapContext.Current;
            SoapContext.Current = envelope.Context;
            try
            {
                if (security != null)
                {
                    UsernameTokenManager manager = WebServicesConfiguration.UsernameTokenManager;
                    foreach (SecurityToken token in security.Tokens)
                    {
                        if (manager != null && token is UsernameToken)
                        {
                            manager.Verify((UsernameToken)token);
                        }
                    }
                    foreach (SecurityElement element in security.Elements)
                    {
                        EncryptedData data = element as EncryptedData;
                        if (data != null)
                        {
                            foreach (SecurityToken token in UnattachedTokens(envelope.Context))
                            {
                                if (token.KeyIdentifierValue == data.KeyIdentifier)
                                {
                                    data.Token = token;
                                }
                            }
                            if (data.Token == null)
                            {
                                throw new SecurityFault(string.Format("No known token has the key identifier \"{0}\".", data.KeyIdentifier));
                            }
                        }
                    }
                }
                ValidateMessageSecurity(envelope, security, _client ? _assertion.Response : _assertion.Request);
            }
            finally
            {
                SoapContext.Current = previous;
            }
            return SoapFilterResult.Continue;
        }
    }

    public abstract class SecureConversationClientSendSecurityFilter : SendSecurityFilter
    {
        protected SecureConversationClientSendSecurityFilter(SecurityPolicyAssertion assertion) : base(assertion, true)
        {
        }
    }

    public abstract class SecureConversationServiceSendSecurityFilter : SendSecurityFilter
    {
        protected SecureConversationServiceSendSecurityFilter(SecurityPolicyAssertion assertion) : base(assertion, false)
        {
        }
    }

    public abstract class SecureConversationClientReceiveSecurityFilter : ReceiveSecurityFilter
    {
        protected SecureConversationClientReceiveSecurityFilter(SecurityPolicyAssertion assertion) : base(assertion, true)
        {
        }

        public virtual IEnumerable<SecurityToken> GetUnattachedTokensCore(SoapContext context)
        {
            return new SecurityToken[0];
        }

        internal override IEnumerable<SecurityToken> UnattachedTokens(SoapContext context)
        {
            return GetUnattachedTokensCore(context);
        }
    }

    public abstract class SecureConversationServiceReceiveSecurityFilter : ReceiveSecurityFilter
    {
        protected SecureConversationServiceReceiveSecurityFilter(SecurityPolicyAssertion assertion) : base(assertion, false)
        {
        }

        public virtual IEnumerable<SecurityToken> GetUnattachedTokens(SoapContext context)
        {
            return new SecurityToken[0];
        }

        internal override IEnumerable<SecurityToken> UnattachedTokens(SoapContext context)
        {
            return GetUnattachedTokens(context);
        }
    }

    public abstract class TokenProvider<T> where T : SecurityToken
    {
        public virtual IEnumerable<KeyValuePair<string, Type>> GetExtensions()
        {
            return null;
        }

        public abstract void ReadXml(XmlReader reader, IDictionary<string, Type> extensions);

        public abstract void WriteXml(XmlWriter writer);
    }

    /// <summary>
    /// A username and password given in policy: &lt;username username="..." password="..." /&gt;.
    /// </summary>
    public class UsernameTokenProvider : TokenProvider<UsernameToken>
    {
        public string Username { get; set; }

        public string Password { get; set; }

        public override void ReadXml(XmlReader reader, IDictionary<string, Type> extensions)
        {
            Username = reader.GetAttribute("username");
            Password = reader.GetAttribute("password");
            reader.Skip();
        }

        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("username");
            writer.WriteAttributeString("username", Username);
            writer.WriteAttributeString("password", Password);
            writer.WriteEndElement();
        }
    }

    public class SerializableTokenWrapper<T> where T : SecurityToken
    {
        public SerializableTokenWrapper()
        {
        }

        public SerializableTokenWrapper(T token)
        {
            Token = token;
        }

        public T Token { get; set; }
    }

    /// <summary>
    /// A named policy of a policy file: its assertions, each created by its extension name.
    /// </summary>
    public class Policy
    {
        private readonly Collection<PolicyAssertion> _assertions = new Collection<PolicyAssertion>();

        /// <summary>
        /// The policy of that name in the policy file that configuration names.
        /// </summary>
        public Policy(string policyName) : this(WebServicesConfiguration.PolicyFile, policyName)
        {
        }

        public Policy(string policyFile, string policyName)
        {
            XmlDocument document = new XmlDocument();
            document.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, policyFile));
            Dictionary<string, Type> extensions = new Dictionary<string, Type>();
            foreach (XmlElement extension in document.SelectNodes("/policies/extensions/extension"))
            {
                extensions[extension.GetAttribute("name")] = Type.GetType(extension.GetAttribute("type"), true);
            }
            XmlElement policy = (XmlElement)document.SelectSingleNode("/policies/policy[@name='" + policyName + "']");
            if (policy == null)
            {
                throw new ArgumentException(string.Format("Policy \"{0}\" is not in {1}.", policyName, policyFile));
            }
            foreach (XmlNode node in policy.ChildNodes)
            {
                if (!(node is XmlElement))
                {
                    continue;
                }
                if (!extensions.ContainsKey(node.Name))
                {
                    throw new FormatException(string.Format("Policy extension with name '{0}' is not registered.", node.Name));
                }
                PolicyAssertion assertion = (PolicyAssertion)Activator.CreateInstance(extensions[node.Name]);
                XmlReader reader = XmlReader.Create(new StringReader(node.OuterXml));
                reader.MoveToContent();
                assertion.ReadXml(reader, extensions);
                _assertions.Add(assertion);
            }
        }

        public Collection<PolicyAssertion> Assertions
        {
            get { return _assertions; }
        }
    }
}
