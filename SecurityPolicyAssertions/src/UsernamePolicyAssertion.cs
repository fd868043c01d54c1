using System;
using System.IO;
using System.Xml;
using System.Globalization;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Generic;
using System.Security.Cryptography.Xml;

using Microsoft.Web.Services3;
using Microsoft.Web.Services3.Design;
using Microsoft.Web.Services3.Configuration;
using Microsoft.Web.Services3.Security;
using Microsoft.Web.Services3.Security.Tokens;

using SecurityPolicyAssertions;

namespace SecurityPolicyAssertions
{
    /// <summary>
    /// A <see cref="SecurityPolicyAssertion"/> subclass that implements UsernameToken
    /// based security of messages. When configured for security between a client and 
    /// a service upon token exchange between the client and the service, this 
    /// assertion will represent the UsernameToken used for the conversation. Other 
    /// properties of the UsernameToken would be configured within the assertion. 
    /// </summary>
    public class UsernamePolicyAssertion : SecurityPolicyAssertion
    {
        private TokenProvider<UsernameToken>	clientUsernameTokenProvider = null;
        private TokenProvider<UsernameToken>	serviceUsernameTokenProvider = null;

        /// <summary>
        /// This is set only by ReadXml. The filters copy it when they are constructed, so a change
        /// made after a filter has been created does not reach that filter.
        /// </summary>
        private UsernameToken endorsingToken = null;   
     
        /// <summary>
        /// <see cref="UsernameTokenProvider"/> instance that specifies the UsernameToken to be used on the client side of this conversation.
        /// </summary>
        /// <seealso cref="UsernameTokenProvider"/>
        public TokenProvider<UsernameToken> ClientUsernameTokenProvider
        {
            get { return clientUsernameTokenProvider; }
            set { clientUsernameTokenProvider = value; }
        }
 
        /// <summary>
        /// <see cref="UsernameTokenProvider"/> instance that specifies the UsernameToken to be used on the service side of this conversation.
        /// </summary>
        /// <seealso cref="UsernameTokenProvider"/>
        public TokenProvider<UsernameToken> ServiceUsernameTokenProvider
        {
            get { return serviceUsernameTokenProvider; }
            set { serviceUsernameTokenProvider = value; }
        }

        /// <summary>
        /// Gets a well-known list of extensions that this 
        /// assertion understands, to be used in configuration.
        /// </summary>
        /// <returns>An enumeration of pairs of the name of the assertion and its class type, for 
        /// this class and its tokenProviders.
        /// </returns>
        public override IEnumerable<KeyValuePair<string, Type>> GetExtensions()
        {
            List<KeyValuePair<string, Type>> extensions = new List<KeyValuePair<string, Type>>();
            // The provider extensions are appended after this assertion's own entry, so the nested
            // provider element names can be resolved when the policy is read back. No attempt is
            // made to remove duplicate names.
            extensions.Add(new KeyValuePair<string, Type>("usernameSecurity", this.GetType()));
     
            if (clientUsernameTokenProvider != null)
            {
                IEnumerable<KeyValuePair<string, Type>> clientExtensions = clientUsernameTokenProvider.GetExtensions();
                if (clientExtensions != null)
                {
                    foreach (KeyValuePair<string, Type> item in clientExtensions)
                    {
                        extensions.Add(item);
                    }
                }
            }
     
            if (serviceUsernameTokenProvider != null)
            {
                IEnumerable<KeyValuePair<string, Type>> serviceExtensions = serviceUsernameTokenProvider.GetExtensions();
                if (serviceExtensions != null)
                {
                    foreach (KeyValuePair<string, Type> item in serviceExtensions)
                    {
                        extensions.Add(item);
                    }    
                }
            }
     
            return extensions;

        }
     
        /// <summary>
        /// Reads the attributes on the current node on the reader.
        /// </summary>
        /// <param name="reader">
        /// An <see cref="XmlReader"/> positioned on a <c>usernameSecurity</c> node.
        /// </param>
        /// <exception cref="ArgumentNullException">
        /// One of the parameters is null.
        /// </exception>
        /// <exception cref="XmlException">
        /// The reader contained invalid information.
        /// </exception>
        public override void ReadXml(XmlReader reader, IDictionary<string, Type> extensions)
        {

            if (reader == null)
                throw new ArgumentNullException("reader");
     
            if (extensions == null)
                throw new ArgumentNullException("extensions");
     
            // This flag must be captured before ReadAttributes and ReadStartElement move the
            // reader. Once the start tag is consumed, the reader can no longer tell whether the
            // element was self-closing. An empty element has no children and no end tag, so the
            // whole child section is skipped for it.
            bool isEmptyElement = reader.IsEmptyElement;
                   
            // Read attributes
            base.ReadAttributes(reader);

            // Read element
            reader.ReadStartElement("usernameSecurity");

            // If there are additional elements...
            if (!isEmptyElement)
            {
                // Read the client <token>
                if (reader.MoveToContent() == XmlNodeType.Element && reader.Name == "clientToken")
                {
                    reader.ReadStartElement();
                    reader.MoveToContent();

                    // The name of the first element inside clientToken selects the provider type
                    // through the extensions dictionary. A name that is not registered throws a
                    // FormatException, and a registered type that is not a
                    // TokenProvider<UsernameToken> throws an InvalidOperationException.
                    TokenProvider<UsernameToken> provider = Helper.CreateExtensionInstance<TokenProvider<UsernameToken>>(reader.Name, extensions);
                    provider.ReadXml(reader, extensions);
                    ClientUsernameTokenProvider = provider;

                    reader.ReadEndElement();
                }

                // Read the service <token>
                if (reader.MoveToContent() == XmlNodeType.Element && reader.Name == "serviceToken")
                {
                    reader.ReadStartElement();
                    reader.MoveToContent();

                    TokenProvider<UsernameToken> provider = Helper.CreateExtensionInstance<TokenProvider<UsernameToken>>(reader.Name, extensions);
                    provider.ReadXml(reader, extensions);
                    ServiceUsernameTokenProvider = provider;

                    reader.ReadEndElement();
                }

                // Read the endorsing token
                if (reader.MoveToContent() == XmlNodeType.Element && reader.Name == "endorsingSecurityToken")
                {
                    string path = string.Empty;
                    string keyIdentifier = string.Empty;

                    FileInfo file = null;

                    // TryGetAttribute leaves the value unchanged when the attribute is missing or
                    // empty. So keyIdentifier stays string.Empty in both cases, and the check
                    // below rejects both. Every endorsing token therefore needs a key identifier.
                    Helper.TryGetAttribute<string>(reader, "keyidentifier",ref keyIdentifier);
                    if (keyIdentifier == string.Empty)
                        throw new InvalidOperationException("Unable to read value of attribute keyidentifier");

                    Helper.TryGetAttribute<string>(reader, "path", ref path);

                    // A non-empty path attribute means the token is loaded from a file. Without
                    // one, the token must appear inline in a child <token> element.
                    if (path != string.Empty) // External Endorsing Token
                    {
                        file = new FileInfo(path);

                        if (!file.Exists)
                            throw new FileNotFoundException(path);

                        // Use UseToken to get the incoming UsernameToken
                        XmlDocument document = new XmlDocument();
                        // With no resolver, loading the file does not fetch external DTDs or
                        // entities that the token file refers to.
                        document.XmlResolver = null;
                        document.Load(file.FullName);

                        // The token is taken from the first child of the file's root element. That
                        // child has to be the token element itself, because the as cast gives null
                        // for a text or comment node.
                        endorsingToken = new UsernameToken(document.DocumentElement.FirstChild as XmlElement);

                        // Custom keyinfo
                        KeyInfo keyInfo = new KeyInfo();
                        SecurityTokenReference securityTokenReference = new SecurityTokenReference();
                        securityTokenReference.KeyIdentifier = new KeyIdentifier(keyIdentifier);
                        keyInfo.AddClause(securityTokenReference);

                        // The unattached reference carries a SecurityTokenReference with the
                        // configured key identifier. References in messages that name this
                        // identifier can then be matched to the token without the token itself
                        // being sent.
                        endorsingToken.UnattachedReference = keyInfo;

                        // The element holds no token itself; step into it so that the end tag
                        // below closes it.
                        reader.ReadStartElement();
                    }
                    else
                    {
                        reader.ReadStartElement();
                        reader.MoveToContent();

                       if (reader.Name != "token")
                            throw new XmlException("If no external endorsing token is specified you must include one in a <token> element");
                    
                        reader.ReadStartElement();
    
                        if (reader.MoveToContent() != XmlNodeType.Element || reader.Name != "wsse:UsernameToken")
                            throw new XmlException("A UsernameToken was expected in the <token> element");
                    
                        // ReadNode consumes the whole token element, including its subtree, and
                        // leaves the reader on the next node. The ReadEndElement calls below
                        // depend on that position.
                        XmlElement element = (XmlElement)new XmlDocument().ReadNode(reader);

                        endorsingToken = new UsernameToken(element);

                        // Custom keyinfo
                        KeyInfo keyInfo = new KeyInfo();
                        SecurityTokenReference securityTokenReference = new SecurityTokenReference();
                        securityTokenReference.KeyIdentifier = new KeyIdentifier(keyIdentifier);
                        keyInfo.AddClause(securityTokenReference);

                        endorsingToken.UnattachedReference = keyInfo;

                        reader.ReadEndElement();
                    }

                    reader.ReadEndElement();
                }

                // Read all known elements
                base.ReadElements(reader, extensions);
                
                // The children are matched in a fixed order: clientToken, then serviceToken, then
                // endorsingSecurityToken, then any elements the base class knows. An element that
                // appears out of this order is not read by the checks above.
                reader.ReadEndElement();
            }
        }
     
        /// <summary>
        /// Write the contents of the policy assertion to an XmlWriter.
        /// </summary>
        /// <param name="writer"> The <see cref="XmlWriter"/> to which you want to write. The
        /// writer is positioned on a <c>SecurityPolicyAssertion</c> element.
        /// </param>
        /// <exception cref="ArgumentNullException">
        /// <para> One of the parameters is a null reference.</para>
        /// </exception>
        public override void WriteXml(XmlWriter writer)
        {
            if (writer == null)
                throw new ArgumentNullException("writer");

            // Provider children are written as clientToken and then serviceToken, then the
            // endorsing token, followed by the base elements, which is the order ReadXml reads them in.
            writer.WriteStartElement("usernameSecurity");
 
            base.WriteAttributes(writer);
     
            // Client token provider details
            if (clientUsernameTokenProvider != null)
            {
                writer.WriteStartElement("clientToken");
                clientUsernameTokenProvider.WriteXml(writer);
                writer.WriteEndElement();
            }
     
            // Service token provider details
            if (serviceUsernameTokenProvider != null)
            {
                writer.WriteStartElement("serviceToken");
                serviceUsernameTokenProvider.WriteXml(writer);
                writer.WriteEndElement();
            }

            // The endorsing token is written inline, in the <token> element that ReadXml reads.
            if (endorsingToken != null)
            {
                writer.WriteStartElement("endorsingSecurityToken");
                foreach (KeyInfoClause clause in endorsingToken.UnattachedReference)
                    writer.WriteAttributeString("keyidentifier", ((SecurityTokenReference)clause).KeyIdentifier.Value);
                writer.WriteStartElement("token");
                endorsingToken.GetXml(new XmlDocument()).WriteTo(writer);
                writer.WriteEndElement();
                writer.WriteEndElement();
            }
     
            base.WriteElements(writer);

            writer.WriteEndElement();

        }

        /// <summary>
        /// Creates a client-side filter that processes incoming requests.
        /// </summary>
        /// <param name="context">A <see cref="FilterCreationContext"/> containing information 
        /// about the non-policy context in which the filter is being created.
        /// </param>
        /// <returns>A new instance of a <see cref="SoapFilter"/>.</returns>
        /// <exception cref="ArgumentNullException">
        /// One of the parameters is null.
        /// </exception>
        public override SoapFilter CreateClientInputFilter(FilterCreationContext context)
        {
            if (context == null)
                throw new ArgumentNullException("context");
     
            // All four filter factories share this check. Only the sign-then-encrypt protection
            // order is accepted, and the check runs each time a filter is created, not when the
            // policy is read.
            if (this.MessageProtectionOrder == MessageProtectionOrder.EncryptBeforeSign)
                throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture,
                    "{0} does not support encryption before signing.", 
                    nameof(UsernamePolicyAssertion)));
     
            return new ClientInputFilter(this);
        }
     
        /// <summary>
        /// Creates a client-side filter that processes outgoing requests.
        /// </summary>
        /// <param name="context">A <see cref="FilterCreationContext"/> containing information 
        /// about the non-policy context in which the filter is being created.
        /// </param>
        /// <returns>A new instance of a <see cref="SoapFilter"/>.</returns>
        /// <exception cref="ArgumentNullException">
        /// One of the parameters is null.
        /// </exception>
        public override SoapFilter CreateClientOutputFilter(FilterCreationContext context)
        {
            if (context == null)
                throw new ArgumentNullException("context");
     
            if (this.MessageProtectionOrder == MessageProtectionOrder.EncryptBeforeSign)
                throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, 
                    "{0} does not support encryption before signing.",
                    nameof(UsernamePolicyAssertion)));
     
            return new ClientOutputFilter(this);
        }
     
        /// <summary>
        /// Creates a service-side filter that processes incoming requests.
        /// </summary>
        /// <param name="context">A <see cref="FilterCreationContext"/> containing information 
        /// about the non-policy context in which the filter is being created.
        /// </param>
        /// <returns>A new instance of a <see cref="SoapFilter"/>.</returns>
        /// <exception cref="ArgumentNullException">
        /// One of the parameters is null.
        /// </exception>
        public override SoapFilter CreateServiceInputFilter(FilterCreationContext context)
        {
            if (context == null)
                throw new ArgumentNullException("context");
     
            if (this.MessageProtectionOrder == MessageProtectionOrder.EncryptBeforeSign)
                throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, 
                    "{0} does not support encryption before signing.",
                    nameof(UsernamePolicyAssertion)));
     
            return new ServiceInputFilter(this);
        }
     
        /// <summary>
        /// Creates a service-side filter that processes outgoing requests.
        /// </summary>
        /// <param name="context">A <see cref="FilterCreationContext"/> containing information 
        /// about the non-policy context in which the filter is being created.
        /// </param>
        /// <returns>A new instance of a <see cref="SoapFilter"/>.</returns>
        /// <exception cref="ArgumentNullException">
        /// One of the parameters is null.
        /// </exception>
        public override SoapFilter CreateServiceOutputFilter(FilterCreationContext context)
        {
            if (context == null)
                throw new ArgumentNullException("context");
     
            if (this.MessageProtectionOrder == MessageProtectionOrder.EncryptBeforeSign)
                throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, 
                    "{0} does not support encryption before signing.",
                    nameof(UsernamePolicyAssertion)));
     
            return new ServiceOutputFilter(this);
        }
      
    	/// <summary>
        /// Correlation state used by the <see cref="UsernamePolicyAssertion"/> at the 
        /// client and the service.
        /// </summary>
        protected class CorrelationState : SerializableTokenWrapper<UsernameToken>
        {
            /// <summary>
            /// As per <see cref="SoapFilter.OperationState"/>, a default constructor 
            /// is required.
            /// </summary>
            public CorrelationState() : base()
            {
            }
     
            /// <summary>
            /// Constructor that sets a UsernameToken as a field in this class.
            /// </summary>
            /// <param name="token">
            /// A <see cref="UsernameToken"/> that specifies the username and password 
            /// of the client when obtaining a service.
            /// </param>
            public CorrelationState(UsernameToken token) : base(token)
            {
            }
        }
     
        /// <summary>
        /// A <see cref="SoapFilter"/> subclass that process incoming messages
        /// on the client side.
        /// </summary>
        protected class ClientInputFilter : SecureConversationClientReceiveSecurityFilter
        {
            /// <summary>
            /// Constructs a filter by using a specified security assertion.
            /// </summary>
            /// <param name="assertion">
            /// The policy assertion associated with this security filter.
            /// </param>
            /// <exception cref="ArgumentNullException">
            /// One of the parameters is null.
            /// </exception>
            public ClientInputFilter(UsernamePolicyAssertion assertion) : base(assertion)
            {
            }
     
            /// <summary>
            /// As per the base class.
            /// </summary>
            public override IEnumerable<SecurityToken>  GetUnattachedTokensCore(SoapContext context)
            {
                // The correlation state is keyed by the service actor of the current SOAP version.
                // ClientOutputFilter.SecureMessage stores it when the request is sent. Without
                // that step earlier in the same operation, the response cannot be resolved and
                // this throws.
                CorrelationState correlationState = context.OperationState
                    .Get<CorrelationState>(this.GetServiceActor(context.Envelope.CurrentSoap));
     
                if (correlationState == null || correlationState.Token == null)
                {
                    throw new InvalidOperationException(string.Format(
                        CultureInfo.InvariantCulture,
                        "In {0}, client cannot retrieve the security correlation state to validate response security",
                        nameof(UsernamePolicyAssertion)));
                }
     
                // The endorsing token is returned as an unattached token so that response
                // references carrying its key identifier resolve to it.
                return new SecurityToken[] { correlationState.Token };
            }
     
            /// <summary>
            /// Validates response security for inbound messages.
            /// </summary>
            /// <param name="envelope">
            /// A <see cref="SoapEnvelope"/> containing information about the incoming SOAP message.
            /// </param>
            /// <param name="security">
            /// A <see cref="Security"/> containing information about the security requirements in the incoming SOAP message.
            /// </param>
            /// <param name="response">
            /// A <see cref="MessageProtectionRequirements"/> containing information about the local requirements for
            /// protecting the SOAP message.
            /// </param>
            /// <exception cref="ArgumentNullException">
            /// One of the parameters is null.
            /// </exception>
            /// <exception cref="SecurityFault">
            /// Security requirements in the assertion are not satisfied.
            /// </exception>
            public override void ValidateMessageSecurity(SoapEnvelope envelope, Security security, MessageProtectionRequirements response)
            {
                // Validate inputs
                if (envelope == null)
                    throw new ArgumentNullException("envelope");
     
                if (security == null)
                    throw new SecurityFault(string.Format(
                        CultureInfo.InvariantCulture,
                        "Security requirements in {0} are not satisfied because the " +
                        "security header is not present in the incoming message",
                        nameof(UsernamePolicyAssertion)));
     
                if (response == null)
                    throw new ArgumentNullException("response");
     
                // Get the tokens in the request
                
                // UsernameToken 
                UsernameToken usernameToken;
            
                // A false return means one of two things. A null token means no UsernameToken was
                // present. A non-null token means a second one was found, and the token holds the
                // first one.
                if (!Helper.TryGetUniqueToken<UsernameToken>(out usernameToken, security.Tokens))
                {
                    if (usernameToken == null)
                    {
                        throw new SecurityFault(string.Format(
                            CultureInfo.InvariantCulture,
                            "{0} is expected but not present in the security header of the incoming message.", 
                            nameof(UsernameToken)));
                    }
                    else 
                    {
                        throw new SecurityFault(string.Format(
                            CultureInfo.InvariantCulture,
                            "More than one {0} is present in the security header of the incoming message, but only one was expected.", 
                            nameof(UsernameToken)));
                    }
                }

                if (usernameToken != null)
                {
                    if (usernameToken.PasswordOption == PasswordOption.SendNone || usernameToken.PasswordOption == PasswordOption.SendPlainText)
                        throw new InvalidOperationException("Username token used in the UsernamePolicyAssertion must not contain a password or a hashed password.");
                }
                    
                // Get service correlation
                CorrelationState correlationState = envelope.Context.OperationState
                    .Get<CorrelationState>(this.GetServiceActor(envelope.Context.Envelope.CurrentSoap));
     
                // This is the same state that GetUnattachedTokensCore needs. Checking it here
                // makes a response without a prior request fail before the protection check runs.
                if (correlationState == null || correlationState.Token == null)
                {
                    throw new InvalidOperationException(string.Format(
                        CultureInfo.InvariantCulture,
                        "In {0}, client cannot retrieve the security correlation state to validate response security",
                        nameof(UsernamePolicyAssertion)));
                }
     
                // Check current protection requirements
                if (!response.AreRequirementsSatisfied(
                        this, 
                        envelope, 
                        security, 
                        this.RequireDerivedKeys,
                        this.MessageProtectionOrder,
                        false,
                        typeof(UsernameToken),
                        typeof(UsernameToken),
                        null,
                        usernameToken))
                {
                    throw new SecurityFault(string.Format(
                        CultureInfo.InvariantCulture,
                        "Protection requirements in {0} are not satisfied.", 
                        nameof(UsernamePolicyAssertion)));
                }
            }
        }
     
        /// <summary>
        /// A <see cref="SecureConversationClientSendSecurityFilter"/> subclass that secures 
        /// messages outbound from the client to the service.
        /// </summary>
        protected class ClientOutputFilter : SecureConversationClientSendSecurityFilter
        {
            private UsernameToken upClientToken = null;
            private UsernameToken endorsingToken = null;
     
            /// <summary>
            /// Constructor that uses a <see cref="UsernamePolicyAssertion"/> that was provided upon 
            /// the construction of the instance of class.
            /// </summary>
            /// <param name="assertion">
            /// A <see cref="UsernamePolicyAssertion"/> specifying details of the <see cref="UsernameToken"/> 
            /// to use in the conversation, as well as timestamp requirements in the conversation.
            /// </param>
            /// <exception cref="ArgumentNullException">
            /// One of the parameters is null.
            /// </exception>
            public ClientOutputFilter(UsernamePolicyAssertion assertion) : base(assertion)
            {
                // The configured provider must be a UsernameTokenProvider. The as cast yields null
                // for any other provider type, and reading Username from that null then throws.
                if (assertion.ClientUsernameTokenProvider != null)
                { 
                    UsernameTokenProvider clientTokenProvider = assertion.ClientUsernameTokenProvider as UsernameTokenProvider;
                    // The token is built once per filter with the hashed password option, and
                    // every message sent through this filter reuses it.
                    this.upClientToken = new UsernameToken(clientTokenProvider.Username, clientTokenProvider.Password, PasswordOption.SendHashed);
                }

                // An endorsing token is required, so client output filters cannot be created
                // unless ReadXml loaded one.
                if (assertion.endorsingToken == null)
                    throw new NullReferenceException("Invalid endorsing token provided");

                this.endorsingToken = assertion.endorsingToken;
            }
     
            /// <summary>
            /// Secures the actual message at the client side using the specified policy assertion.
            /// </summary>
            /// <param name="envelope">
            /// A <see cref="SoapEnvelope"/> containing information about the outgoing SOAP message.
            /// </param>
            /// <param name="security">
            /// A <see cref="Security"/> containing information about the security requirements for the outgoing SOAP message.
            /// </param>
            /// <param name="request">
            /// A <see cref="MessageProtectionRequirements"/> containing information about the local requirements for
            /// protecting the SOAP message.
            /// </param>
            /// <exception cref="ArgumentNullException">
            /// One of the parameters is null
            /// </exception>
            public override void SecureMessage(SoapEnvelope envelope, Security security, MessageProtectionRequirements request)
            {
                // Check inputs
                if (envelope == null)
                    throw new ArgumentNullException("envelope");
     
                if (security == null)
                    throw new ArgumentNullException("security");
     
                if (request == null)
                    throw new ArgumentNullException("request");

                // Add UsernameToken to the security
                UsernameToken clientToken =
                    Helper.ProvideClientToken<UsernameToken>(this.upClientToken, this.GetServiceActor(envelope.CurrentSoap));

                if (clientToken != null)
                {
                    if (clientToken.PasswordOption == PasswordOption.SendPlainText || clientToken.PasswordOption == PasswordOption.SendNone)
                        throw new InvalidOperationException("Username token used in the UsernamePolicyAssertion must have PasswordOption.SendHashed set.");
                }

                // The token is added to the header before Protect is called, because the signature
                // that Protect creates refers to it.
                security.Tokens.Add(clientToken);
     
                // Sign SOAP message using the request <MessageProtectionRequirements>
                request.Protect(envelope, security, clientToken, clientToken, 
                    this.RequireDerivedKeys, 
                    this.MessageProtectionOrder, 
                    false,
                    null, null, null);
     
                // Encrypt the response token and add it to the message for the response
                security.Elements.Add(new EncryptedData(this.endorsingToken, "#" + clientToken.Id));
     
                // Store information for response processing
                envelope.Context.OperationState
                    .Set<CorrelationState>(new CorrelationState(this.endorsingToken), this.GetServiceActor(envelope.CurrentSoap));
            }
        }
     
        /// <summary>
        /// A <see cref="SecureConversationServiceReceiveSecurityFilter"/> subclass that 
        /// processes incoming messages as the service.
        /// </summary>
        protected class ServiceInputFilter : SecureConversationServiceReceiveSecurityFilter
        {
            private UsernameToken endorsingToken = null;
     
            /// <summary>
            /// Constructs a filter by using a specified assertion.
            /// </summary>
            /// <param name="assertion">
            /// A <see cref="UsernamePolicyAssertion"/> providing the details on the configuration 
            /// of the message exchange between the client and the service.
            /// </param>
            /// <exception cref="ArgumentNullException">
            /// One of the parameters is null.
            /// </exception>
            public ServiceInputFilter(UsernamePolicyAssertion assertion) : base(assertion)
            {
                // A service input filter also needs the endorsing token loaded from policy. It is
                // the only unattached token the filter offers.
                if (assertion.endorsingToken == null)
                    throw new NullReferenceException("Invalid endorsing token");

                this.endorsingToken = assertion.endorsingToken;
            }
     
            /// <summary>
            /// As per the base class.
            /// </summary>
            public override IEnumerable<SecurityToken>  GetUnattachedTokens(SoapContext context)
            {
                // Incoming references made by key identifier are resolved against this single
                // configured token.
                return new SecurityToken[] { this.endorsingToken };
            }

            /// <summary>
            /// Validates incoming security at the service side using the policy assertion given at the 
            /// time of construction of the instance of this class.
            /// </summary>
            /// <param name="envelope">
            /// A <see cref="SoapEnvelope"/> containing information about the incoming SOAP message.
            /// </param>
            /// <param name="security">
            /// A <see cref="Security"/> containing information about the requirements in the incoming SOAP message.
            /// </param>
            /// <param name="request">
            /// A <see cref="MessageProtectionRequirements"/> containing information about the local requirements for
            /// protecting the SOAP message.
            /// </param>
			/// <exception cref="ArgumentNullException">
            /// One of the parameters is null.
            /// </exception>
            /// <exception cref="SecurityFault">
            /// Security requirements in the assertion are not satisfied.
            /// </exception>
            public override void ValidateMessageSecurity(SoapEnvelope envelope, Security security, MessageProtectionRequirements request)
            {
                // Validate inputs
                if (envelope == null)
                    throw new ArgumentNullException("envelope");
     
                if (security == null)
                    throw new SecurityFault(string.Format(
                        CultureInfo.InvariantCulture,
                        "Security requirements in {0} are not satisfied because the " +
                        "security header is not present in the incoming message.",
                        nameof(UsernamePolicyAssertion)));
     
                if (request == null)
                    throw new ArgumentNullException("request");
     
                // Get the tokens in the request can see
                
                // UsernameToken 
                UsernameToken usernameToken;

                if (!Helper.TryGetUniqueToken<UsernameToken>(out usernameToken, security.Tokens))
                {
                    if (usernameToken == null)
                    {
                        throw new SecurityFault(string.Format(
                            CultureInfo.InvariantCulture,
                            "{0} is expected but not present in the security header of the incoming message.", 
                            nameof(UsernameToken)));
                    }
                    else 
                    {
                        throw new SecurityFault(string.Format(
                            CultureInfo.InvariantCulture,
                            "More than one {0} is present in the security header of the incoming message, but only one was expected.", 
                            nameof(UsernameToken)));
                    }
                }

                if (usernameToken != null)
                {
                    if (usernameToken.PasswordOption == PasswordOption.SendNone || usernameToken.PasswordOption == PasswordOption.SendPlainText)
                        throw new InvalidOperationException("Username token used in the UsernamePolicyAssertion must not contain a password or a hashed password.");
                }
                
                // Check current protection requirements
                if (!request.AreRequirementsSatisfied(
                        this, 
                        envelope, 
                        security, 
                        this.RequireDerivedKeys,
                        this.MessageProtectionOrder,
                        false,
                        typeof(UsernameToken),
                        typeof(UsernameToken),
                        null,
                        usernameToken))
                {
                    throw new SecurityFault(string.Format(
                        CultureInfo.InvariantCulture,
                        "Protection requirements in {0} are not satisfied.", 
                        nameof(UsernamePolicyAssertion)));
                }
                
                // Add security correlation to the PolicyEnforcementContext
                envelope.Context.OperationState.Set<CorrelationState>(
                    new CorrelationState(this.endorsingToken), 
                    this.GetServiceActor(envelope.CurrentSoap));
            }
        }
     
        /// <summary>
        /// A <see cref="SoapFilter"/> and <see cref="SecureConversationServiceSendSecurityFilter"/> subclass that processes
        /// outgoing messages.
        /// </summary>
        protected class ServiceOutputFilter : SecureConversationServiceSendSecurityFilter
        {
			private UsernameToken upServiceToken = null;

            /// <summary>
            /// Constructor that provides a filter that uses the specified assertion to implement 
            /// UsernameToken policy.
            /// </summary>
            /// <param name="assertion">
            /// A <see cref="UsernamePolicyAssertion"/> specifying details of the <see cref="UsernameToken"/> 
            /// used in the conversation, as well as timestamp requirements in the conversation.
            /// </param>
            public ServiceOutputFilter(UsernamePolicyAssertion assertion) : base(assertion)
            {
				// As on the client, the provider must be a UsernameTokenProvider for the cast and
				// the property reads to work. The service token is used where one is configured.
				TokenProvider<UsernameToken> tokenProvider = assertion.serviceUsernameTokenProvider ?? assertion.clientUsernameTokenProvider;
				if (tokenProvider != null)
				{ 
					UsernameTokenProvider usernameTokenProvider = tokenProvider as UsernameTokenProvider;
					this.upServiceToken = new UsernameToken(usernameTokenProvider.Username, usernameTokenProvider.Password, PasswordOption.SendHashed);
				}
            }
     
            /// <summary>
            /// As per the base class.
            /// </summary>
            public override void SecureMessage(SoapEnvelope envelope, Security security, MessageProtectionRequirements response)
            {
                // Check inputs
                if (envelope == null)
                    throw new ArgumentNullException("envelope");
     
                if (security == null)
                    throw new ArgumentNullException("security");
     
                if (response == null)
                    throw new ArgumentNullException("response");
     
                // Add username token to the response Security
                UsernameToken serviceToken = 
                    Helper.ProvideClientToken<UsernameToken>(this.upServiceToken, this.GetServiceActor(envelope.CurrentSoap));
                
                if (serviceToken == null)
                    throw new InvalidOperationException(string.Format(
                        " In {0}, encrypted key token cannot be retrieved from the request message. " +
                        "Encrypted key token from the request is required to secure the response message from the service.",
                        nameof(UsernamePolicyAssertion)));

                // The token is added before Protect because the signature refers to it.
                security.Tokens.Add(serviceToken);
            
                // Sign the soap message for the response
                response.Protect(
                    envelope, 
                    security, 
                    serviceToken, 
                    serviceToken,
                    this.RequireDerivedKeys,
                    this.MessageProtectionOrder, 
                    this.RequireSignatureConfirmation, 
                    null, null, null);

                // This reads the state that ServiceInputFilter stored for this actor while the
                // request was being processed.
                CorrelationState correlationState = envelope.Context.OperationState.Get<CorrelationState>(this.GetServiceActor(envelope.Context.Envelope.CurrentSoap));
                
                security.Elements.Add(new EncryptedData(correlationState.Token, "#" + serviceToken.Id));
            }
        }
        
        internal class Helper
        {
            //No constructor since it's a local class for all things.
     
            /// <summary>
            /// Tries to get a unique token of a specified type from either the unattached or attached Security section.
            /// </summary>
            /// <typeparam name="TSecurityToken">
            /// The type of the <see cref="SecurityToken"/> to get from the <see cref="SecurityTokenCollection"/>.
            /// </typeparam>
            /// <param name="token">
            /// If the method returns true, this parameter will contain the specified type of the 
            /// <see cref="SecurityToken"/>. Otherwise, it will be set to <c>null</c> if the token 
            /// does not exist in the collection, and remain incompletely filled if the method returns false.
            /// </param>
            /// <param name="tokens">
            /// A <see cref="SecurityTokenCollection"/> containing the <see cref="SecurityToken"/> instances to be validated.
            /// </param>
			/// <returns>
			/// <c>true</c> if successful; otherwise returns <c>false</c>.
			/// </returns>
            internal static bool TryGetUniqueToken<TSecurityToken>(out TSecurityToken token, SecurityTokenCollection tokens) 
                where TSecurityToken : SecurityToken
            {
                // The out parameter starts as null, so callers can tell "none found" apart from
                // "duplicate found" when the method returns false.
                token = null;
     
                foreach (SecurityToken securityToken in tokens)
                {
                    // IsAssignableFrom also matches subclasses of TSecurityToken, so a derived
                    // token counts toward uniqueness as well.
                    if (typeof(TSecurityToken).IsAssignableFrom(securityToken.GetType()))
                    {
                        if (token == null)
                        {
                            token = (TSecurityToken) securityToken;
                        }
                        else
                        {    // This means the received tokens contains more than one of type TSecurityToken
                            // The method returns at the second match and leaves token holding the
                            // first one. Callers rely on the non-null token to tell duplicates
                            // apart from absence.
                            return false;
                        }
                    }
                }
     
                return (token != null);
            }
     
            /// <summary>
            /// Provides the client token based on the given information.
            /// </summary>
            /// <typeparam name="TSecurityToken">
            /// The type of the <see cref="SecurityToken"/> to get from the <see cref="SoapContext.Credentials"/>.
            /// </typeparam>
            /// <param name="token">
            /// A provided client token, if any.
            /// </param>
            /// <param name="actor">
            /// The name of the actor used in the message.
            /// </param>
            /// <returns>
            /// The appropriate security token instance from the <see cref="SoapContext.Credentials"/>.
            /// </returns>
            /// <exception cref="InvalidOperationException">
            /// Either the specified token is invalid, or it does not exist.
            /// </exception>
            internal static TSecurityToken ProvideClientToken<TSecurityToken>(TSecurityToken token, string actor) 
                where TSecurityToken : SecurityToken
            {
                // An explicitly supplied token always takes precedence over the credentials in the
                // current SoapContext.
                if (token != null)
                    return token;
     
                TSecurityToken retval = null;
                // Credentials are consulted only when there is both an actor and a current
                // SoapContext. Otherwise retval stays null and the method throws below.
                if (actor != null && SoapContext.Current != null)
                {
                    retval = SoapContext
                        .Current
                        .Credentials[actor]
                        .GetClientToken<TSecurityToken>();
                }
     
                if (retval == null)
                    throw new InvalidOperationException(string.Format(
                        CultureInfo.InvariantCulture,
                        "Unable to determine client token to use. Client token type requested was '{0}'. The token must be provided " +
                        "either through policy by specifying the token in the policy assertion or through code by calling " +
                        "WebServicesClientProtocol.SetCredentials or using properties on the SoapContext.Credentials.",
                        typeof(TSecurityToken).ToString()));
     
                return retval;
            }
     
            /// <summary>
            /// Provides the service token based on the given information.
            /// </summary>
            /// <typeparam name="TSecurityToken">
            /// The type of the <see cref="SecurityToken"/> to get from the <see cref="SoapContext.Credentials"/>.
            /// </typeparam>
            /// <param name="token">
            /// A provided client token, if any.
            /// </param>
            /// <param name="actor">
            /// The name of the actor used in the message.
            /// </param>
            /// <returns>
            /// The appropriate security token instance from the <see cref="SoapContext.Credentials"/>
            /// </returns>
            /// <exception cref="InvalidOperationException">
            /// Either the specified token is invalid, or it does not exist.
            /// </exception>
            internal static TSecurityToken ProvideServiceToken<TSecurityToken>(TSecurityToken token, string actor) where TSecurityToken : SecurityToken
            {
                if (token != null)
                    return token;
     
                TSecurityToken retval = null;
                // The lookup rule is the same as for client tokens, but it uses the service-token
                // side of the credentials.
                if (actor != null && SoapContext.Current != null)
                {
                    retval = SoapContext
                        .Current
                        .Credentials[actor]
                        .GetServiceToken<TSecurityToken>();
                }
     
                if (retval == null)
                    throw new InvalidOperationException(string.Format(
                        CultureInfo.InvariantCulture,
                        "Unable to determine service token to use. Service token type requested was '{0}'. The token must be provided " +
                        "either through policy by specifying the token in the policy assertion or through code by calling " +
                        "WebServicesClientProtocol.SetCredentials or using properties on the SoapContext.Credentials.",
                        typeof(TSecurityToken).ToString()));
     
                return retval;
            }
     
            /// <summary>
            /// Creates an extension instance of a class with a specific type.
            /// </summary>
            /// <param name="name">
            /// Name of the extension.
            /// </param>
            /// <param name="extensions">
            /// The extension in question.
            /// </param>
            /// <returns>
            /// An instance of the created instance of an assertion.
            /// </returns>
            /// <exception cref="ArgumentNullException">
            /// One of the parameters is null.
            /// </exception>
            /// <exception cref="InvalidOperationException">
            /// The instance that was created is null, or it is not an instance of the requested type.
            /// </exception>
            internal static T CreateExtensionInstance<T>(string name, IDictionary<string, Type> extensions) 
                where T : class
            {
                if (name == null)
                    throw new ArgumentNullException("name");
     
                if (extensions == null)
                    throw new ArgumentNullException("extensions");
     
                // An unregistered name is reported as a FormatException because it comes from the
                // policy document, not from the caller.
                if (!extensions.ContainsKey(name))
                    throw new FormatException(string.Format(
                        CultureInfo.InvariantCulture, 
                        "Policy extension with name '{0}' is not registered.",
                        name));
     
                Type instanceType = extensions[name];
                object instance = Activator.CreateInstance(instanceType);
     
                if (instance == null)
                    throw new InvalidOperationException(string.Format(
                        CultureInfo.CurrentCulture, 
                        "Unable to instantiate policy extension of type {0}.",
                        instanceType.AssemblyQualifiedName));
     
                // An instance of the wrong type is rejected here instead of failing later with an
                // invalid cast.
                T retval = instance as T;
                if (retval == null)
                    throw new InvalidOperationException( string.Format(
                        CultureInfo.CurrentCulture,
                        "Type {0} does not derive from {1}",
                        instanceType.AssemblyQualifiedName,
                        typeof(T).AssemblyQualifiedName));
     
                return retval;
            }
     
            /// <summary>
            /// Attempts to retrieve an attribute with the given name from the reader.
            /// </summary>
            /// <param name="reader">
            /// <see cref="XmlReader"/> instance positioned on an element open tag. 
            /// </param>
            /// <param name="name">
            /// Name of the attribute to read.
            /// </param>
            /// <param name="value">
            /// A value specifying the attribute. 
            /// </param>
            /// <returns>
            /// <c>True</c> if an attribute was successfully retrieved and basic 
            /// conversion successfully performed; otherwise returns <c>false</c>.
            /// </returns>
            /// <exception cref="ArgumentNullException">
            /// The reader is null, or the attribute is not found in the XML element.
            /// </exception>
            /// <exception cref="InvalidOperationException">
            /// The conversion of the attribute was not recognized. 
            /// </exception>
            /// <exception cref="FormatException">
            /// Boolean attribute value different than 'true' or 'false'; The value was invalid.
            /// </exception>
            internal static bool TryGetAttribute<T>(XmlReader reader, string name, ref T value)
            {
                if (reader == null)
                    throw new ArgumentNullException("reader");
     
                string attributeValue = reader.GetAttribute(name);
                // An empty attribute is treated the same as a missing one. The method returns
                // false and leaves the caller's value untouched, so a preset default survives.
                if (attributeValue == null || attributeValue.Length == 0)
                    return false;
     
                // Special handling for string
                if (typeof(T) == typeof(string))
                {
                    value = (T) (object) attributeValue;
                }
                else if (value is bool)
                {
                    // Special handling for boolean
                    if (string.Compare(attributeValue, "true", StringComparison.OrdinalIgnoreCase) == 0)
                        value = (T) (object) true;
                    else if (string.Compare(attributeValue, "false", StringComparison.OrdinalIgnoreCase) == 0)
                        value = (T) (object) false;
                    else
                        throw new FormatException(string.Format(
                            CultureInfo.CurrentCulture,
                            "Expected boolean attribute value of 'true' or 'false', but encountered '{0}'.", 
                            attributeValue));
                }
                else if (value is Enum)
                {
                    // Enum.Parse matches names case-sensitively here and throws an
                    // ArgumentException for a name it does not know.
                    value = (T)Enum.Parse(typeof(T), attributeValue);
                }					
                else if (value is int)
                {
                    // The value is parsed with the invariant culture, so configuration reads the
                    // same under any locale. A value out of Int32 range throws an
                    // OverflowException.
                    value = (T)(object)int.Parse(attributeValue, CultureInfo.InvariantCulture);
                }
                else
                {
                    throw new InvalidOperationException(string.Format(
                        CultureInfo.CurrentCulture, 
                        "Unsupported attribute type {0}", typeof(T).FullName));
                }
     
                return true;
            }
        }
    }
}
