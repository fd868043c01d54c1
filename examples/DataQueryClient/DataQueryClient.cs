// Example client, the caller's part: sends one request to the running DataQueryService through
// the soap.rem transport (the Redirector relays it) and prints the reply's body, or the fault or
// error that came back.
//   mono DataQueryClient.exe <operation> [<argument>=<value> ...]
// A value is text, or the argument's XML content when it starts with '<', for example
//   ExecuteSelectQuery "selectQueryMessage=<connectionName>ODBCDataConnection</connectionName>..."
using System;
using System.Configuration;
using System.Xml;
using Microsoft.Web.Services3;
using Microsoft.Web.Services3.Addressing;
using Microsoft.Web.Services3.Messaging;
using Microsoft.Web.Services3.Xml;

namespace DataQueryClient
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("Usage: DataQueryClient <operation> [<argument>=<value> ...]");
                return 2;
            }
            SoapClient client = new SoapClient(new EndpointReference(
                new Uri(ConfigurationManager.AppSettings["ServiceAddress"]), new Uri(ConfigurationManager.AppSettings["ServiceVia"])));
            client.SetPolicy(ConfigurationManager.AppSettings["Policy"]);

            SoapEnvelope request = new SoapEnvelope();
            XmlElement operation = (XmlElement)request.Body.AppendChild(request.CreateElement(args[0], SoapBodySerializer.Namespace));
            for (int i = 1; i < args.Length; i++)
            {
                int split = args[i].IndexOf('=');
                string name = args[i].Substring(0, split);
                string value = args[i].Substring(split + 1);
                XmlDocument argument = new XmlDocument();
                argument.LoadXml("<" + name + " xmlns=\"" + SoapBodySerializer.Namespace + "\" />");
                if (value.StartsWith("<"))
                {
                    argument.LoadXml("<" + name + " xmlns=\"" + SoapBodySerializer.Namespace + "\">" + value + "</" + name + ">");
                }
                else
                {
                    argument.DocumentElement.InnerText = value;
                }
                operation.AppendChild(request.ImportNode(argument.DocumentElement, true));
            }

            int exitCode = 0;
            try
            {
                Console.WriteLine(client.SendRequestResponse(args[0], request).Body.InnerXml);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Fault: " + ex.Message);
                exitCode = 1;
            }
            Environment.Exit(exitCode);
            return exitCode;
        }
    }
}
