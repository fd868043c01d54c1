/*
 * Loads DataQueryServicePolicy from the shipped WSE 3.0 policy file and passes one message through
 * its four filters in round-trip order: client output, service input, service output, then client
 * input. Variant writes a copy of the policy file with one change. Tests use it to check that a
 * configured service token signs the reply, and that unsupported policies are refused with exact
 * messages. Other tests check that the assertion's XML round-trips and that missing, duplicate and
 * plain-text username tokens are refused. Each service-side step reloads the envelope from its XML
 * text, so it sees only what would travel over the wire.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Microsoft.Web.Services3;
using Microsoft.Web.Services3.Design;
using Microsoft.Web.Services3.Security;
using Microsoft.Web.Services3.Security.Tokens;
using Xunit;

/// <summary>
/// The username policy of the service's shipped wse3policyCache.config, run through its four
/// filters as the client and the service run them.
/// </summary>
[Collection("ServiceFolder")]
public class PolicyTests
{
    private static readonly FilterCreationContext context = new FilterCreationContext();

    private static XmlNamespaceManager Namespaces(XmlDocument document)
    {
        XmlNamespaceManager ns = new XmlNamespaceManager(document.NameTable);
        // Only the wsse prefix is registered, so other elements, such as EncryptedData, are
        // matched with local-name().
        ns.AddNamespace("wsse", UsernameToken.Namespace);
        return ns;
    }

    private static PolicyAssertion Assertion(string policyFile = "wse3policyCache.config")
    {
        // Assert.Single returns the one assertion and fails if the policy holds none or more than
        // one.
        return Assert.Single(new Policy(policyFile, "DataQueryServicePolicy").Assertions);
    }

    private static SoapEnvelope SecuredRequest(PolicyAssertion assertion)
    {
        SoapEnvelope request = new SoapEnvelope();
        request.Body.InnerXml = "<GetServerTime xmlns=\"http://tempuri.org/\" />";
        // The client output filter adds the security header to this envelope in place: a username
        // token and encrypted data.
        assertion.CreateClientOutputFilter(context).ProcessMessage(request);
        return request;
    }

    private static SoapEnvelope AtService(string wire)
    {
        SoapEnvelope envelope = new SoapEnvelope();
        // Loading from the serialized text means the service side sees only what went over the
        // wire, not objects left by the client filter.
        envelope.LoadXml(wire);
        return envelope;
    }

    [Fact]
    public void RequestAndReplyPassTheUsernamePolicy()
    {
        PolicyAssertion assertion = new Policy("DataQueryServicePolicy").Assertions[0];
        SoapEnvelope request = SecuredRequest(assertion);

        XmlNamespaceManager ns = Namespaces(request);
        XmlElement token = (XmlElement)Assert.Single(request.SelectNodes("//wsse:Security/wsse:UsernameToken", ns));
        // The password is sent as a digest, and the plain password must not appear anywhere in the
        // request.
        Assert.EndsWith("#PasswordDigest", ((XmlElement)token.SelectSingleNode("wsse:Password", ns)).GetAttribute("Type"));
        Assert.DoesNotContain("dqs_secret", request.OuterXml);
        // The encrypted data is keyed by the endorsing token named DataQueryServiceEndorsingToken.
        Assert.Equal("DataQueryServiceEndorsingToken", request.SelectSingleNode("//wsse:Security/*[local-name()='EncryptedData']//wsse:KeyIdentifier", ns).InnerText);

        SoapEnvelope atService = AtService(request.OuterXml);
        assertion.CreateServiceInputFilter(context).ProcessMessage(atService);
        // The reply reuses the envelope the service input filter processed, with a new body, which
        // the service output filter then secures.
        atService.Body.InnerXml = "<GetServerTimeResponse xmlns=\"http://tempuri.org/\" />";
        assertion.CreateServiceOutputFilter(context).ProcessMessage(atService);
        // Loading the secured reply into request stands for the client receiving it. The client
        // input filter must accept it and leave the reply body readable.
        request.LoadXml(atService.OuterXml);
        assertion.CreateClientInputFilter(context).ProcessMessage(request);
        Assert.Equal("GetServerTimeResponse", request.Body.FirstChild.LocalName);
    }

    [Fact]
    public void AssertionWrittenWithWriteXmlIsReadBackUnderItsRegisteredName()
    {
        PolicyAssertion assertion = Assertion();
        // The extension map links element names to types. Dictionary.Add would throw on a
        // duplicate key, so "username" is not among the assertion's own extensions.
        Dictionary<string, Type> extensions = assertion.GetExtensions().ToDictionary(e => e.Key, e => e.Value);
        extensions.Add("username", typeof(UsernameTokenProvider));
        string written = Xml(assertion);
        XmlReader reader = XmlReader.Create(new StringReader(written));
        reader.MoveToContent();
        // The root element name that WriteXml produced picks the type to create, as a policy
        // reader would pick it.
        PolicyAssertion read = (PolicyAssertion)Activator.CreateInstance(extensions[reader.Name]);
        read.ReadXml(reader, extensions);
        // Writing the read assertion again must give identical text, so nothing is lost between
        // WriteXml and ReadXml.
        Assert.Equal(written, Xml(read));
    }

    private static string Xml(PolicyAssertion assertion)
    {
        StringWriter text = new StringWriter();
        using (XmlWriter writer = XmlWriter.Create(text, new XmlWriterSettings { OmitXmlDeclaration = true }))
        {
            assertion.WriteXml(writer);
        }
        return text.ToString();
    }

    [Fact]
    public void ServiceSignsItsReplyWithTheServiceTokenWhereOneIsConfigured()
    {
        // The variant adds a service token for user dqsService. The reply's username token must
        // name that user, not the client.
        PolicyAssertion assertion = Assertion(Variant("serviceToken", "dqsService"));
        SoapEnvelope reply = AtService(SecuredRequest(assertion).OuterXml);
        assertion.CreateServiceInputFilter(context).ProcessMessage(reply);
        assertion.CreateServiceOutputFilter(context).ProcessMessage(reply);
        Assert.Equal("dqsService", reply.SelectSingleNode("//wsse:Security/wsse:UsernameToken/wsse:Username", Namespaces(reply)).InnerText);
    }

    [Fact]
    public void ServiceRefusesMissingDuplicateAndPlainTextTokens()
    {
        PolicyAssertion assertion = Assertion();
        SoapFilter serviceInput = assertion.CreateServiceInputFilter(context);

        // An empty envelope has no security header at all.
        SecurityFault none = Assert.Throws<SecurityFault>(() => serviceInput.ProcessMessage(new SoapEnvelope()));
        Assert.Equal("Security requirements in UsernamePolicyAssertion are not satisfied because the security header is not present in the incoming message.", none.Message);

        SoapEnvelope twice = AtService(SecuredRequest(assertion).OuterXml);
        XmlNode token = twice.SelectSingleNode("//wsse:UsernameToken", Namespaces(twice));
        // Appending a clone beside the original puts two tokens in the same header.
        token.ParentNode.AppendChild(token.Clone());
        SecurityFault duplicate = Assert.Throws<SecurityFault>(() => serviceInput.ProcessMessage(twice));
        Assert.Equal("More than one UsernameToken is present in the security header of the incoming message, but only one was expected.", duplicate.Message);

        SoapEnvelope plain = AtService(SecuredRequest(assertion).OuterXml);
        token = plain.SelectSingleNode("//wsse:UsernameToken", Namespaces(plain));
        // Swaps the client token for one that carries the password in plain text, which the
        // service input filter refuses.
        token.ParentNode.ReplaceChild(new UsernameToken("dqs", "dqs_secret", PasswordOption.SendPlainText).GetXml(plain), token);
        InvalidOperationException plainText = Assert.Throws<InvalidOperationException>(() => serviceInput.ProcessMessage(plain));
        Assert.Equal("Username token used in the UsernamePolicyAssertion must not contain a password or a hashed password.", plainText.Message);
    }

    [Fact]
    public void PoliciesThatTheAssertionCannotRunAreRefused()
    {
        // Each case changes one thing in the shipped policy, and the exact exception type and
        // message are checked.
        Assert.Equal("UsernamePolicyAssertion does not support encryption before signing.",
            Assert.Throws<InvalidOperationException>(() => Assertion(Variant("messageProtectionOrder", "EncryptBeforeSign"))
                .CreateServiceInputFilter(context)).Message);
        Assert.Equal("Unable to read value of attribute keyidentifier",
            Assert.Throws<InvalidOperationException>(() => Assertion(Variant("keyidentifier", null))).Message);
        Assert.Equal("Policy extension with name 'password' is not registered.",
            Assert.Throws<FormatException>(() => Assertion(Variant("password", "unregistered"))).Message);
    }

    /// <summary>
    /// A copy of the shipped policy file with one change: an attribute set or removed, for
    /// "serviceToken" a service token of that user, or, for "password", the client token given
    /// under an element name no extension registers.
    /// </summary>
    private static string Variant(string attribute, string value)
    {
        XmlDocument policy = new XmlDocument();
        // Every variant starts from the shipped file in the test output folder, never from an
        // earlier variant.
        policy.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "wse3policyCache.config"));
        XmlElement assertion = (XmlElement)policy.SelectSingleNode("//usernameSecurity");
        if (attribute == "serviceToken")
        {
            // The service token is placed right after clientToken and gets a fixed password.
            XmlElement token = (XmlElement)assertion.InsertAfter(policy.CreateElement("serviceToken"), assertion.SelectSingleNode("clientToken"));
            token.InnerXml = "<username username=\"" + value + "\" password=\"service_secret\" />";
        }
        else if (attribute == "password")
        {
            XmlElement token = (XmlElement)assertion.SelectSingleNode("clientToken/username");
            // The empty password element takes the place of the username element. No extension is
            // registered under that name, so reading the policy raises FormatException.
            token.ParentNode.ReplaceChild(policy.CreateElement("password"), token);
        }
        else
        {
            // keyidentifier is an attribute of endorsingSecurityToken; every other attribute, such
            // as messageProtectionOrder, sits on usernameSecurity itself. A null value removes the
            // attribute instead of setting it.
            XmlElement element = attribute == "keyidentifier" ? (XmlElement)assertion.SelectSingleNode("endorsingSecurityToken") : assertion;
            if (value == null)
            {
                element.RemoveAttribute(attribute);
            }
            else
            {
                element.SetAttribute(attribute, value);
            }
        }
        // Each variant gets its own file name, so variants never overwrite one another.
        string file = Path.Combine(Path.GetTempPath(), "dqs-policy-" + Guid.NewGuid().ToString("N") + ".config");
        policy.Save(file);
        return file;
    }
}
