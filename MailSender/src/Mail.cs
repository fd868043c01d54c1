using System;
using System.Net;
using System.Net.Mail;
using System.Text;
using System.Xml;

namespace MailSender
{
    /// <summary>
    /// Mailhandler for sending mail from your applications.
    /// </summary>
    public class Mail
    {
        string _mailaddress;
        string _password;
        int _port;
        string _host;
        bool _enableSSL;
     
        /// <summary>
        /// Set only by the configuration-file constructor. The overloads that read default sender
        /// settings depend on it.
        /// </summary>
        string _configurationfile;
        string _pw = "<SMTP_PASSWORD>";

        /// <summary>
        /// Initializes a new instanse of the mailhandler.
        /// </summary>
        /// <param name="mailaddress">E-mail address of the smtp account.</param>
        /// <param name="password">Password of the smtp account.</param>
        /// <param name="port">Port of the smtp server.</param>
        /// <param name="host">Url of the smtp server.</param>
        /// <param name="enableSSL">Whether to use SSL or not.</param>
        public Mail(string mailaddress, string password, int port, string host, bool enableSSL)
        {
            _mailaddress = mailaddress;
            _password = password;
            _port = port;
            _host = host;
            _enableSSL = enableSSL;
        }
        /// <summary>
        /// Initializes a new instance of the mailhandler.
        /// </summary>
        /// <remarks>
        /// This mail object will reads parameters set in the App.config file. 
        /// All other send functions is accessible through thsi mail object.
        /// </remarks>
        public Mail() : this(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile){    }

        /// <summary>
        /// Initializes a new instance of the mailhandler.
        /// </summary>
        /// <param name="configurationfile">The Path of the configurationfile.
        /// Has to contain sufienct information about smtp account etc.
        /// </param>
        /// <remarks>
        /// This mail object will reads parameters set in the configurationfile. 
        /// All other send functions is accessible through thsi mail object.
        /// </remarks>
        public Mail(string configurationfile)
        {
            // Constructing the helper first means a missing or unreadable file throws before any
            // field is assigned.
            ConfigHelper Confighelper = new ConfigHelper(configurationfile);
            // Stored so the SendMail overloads can re-read DefaultSendSettings on each call,
            // picking up edits to the file without a new instance.
            _configurationfile = configurationfile;

            // The "//" search finds MailSettings at any depth in the document, not only under the
            // root.
            XmlNode mailsettings = Confighelper.GetNodeFromConfig("//MailSettings");
            XmlNode smtpsettings = Confighelper.GetChildNode(mailsettings, "SmtpSettings");
            _mailaddress = Confighelper.GetChildNodeValueFromKey(smtpsettings, "mailaddress");
            // The password is not read from the configuration file; it comes from the _pw field.
            _password = _pw;
            // Int32.Parse throws FormatException for a non-numeric value such as "25a" and
            // OverflowException for values beyond Int32 range.
            _port = Int32.Parse(Confighelper.GetChildNodeValueFromKey(smtpsettings, "port"));
            _host = Confighelper.GetChildNodeValueFromKey(smtpsettings, "host");
            // Boolean.Parse accepts only "true" or "false" in any letter case, with surrounding
            // whitespace allowed. Values such as "1" or "yes" throw FormatException.
            _enableSSL = Boolean.Parse(Confighelper.GetChildNodeValueFromKey(smtpsettings, "enableSSL"));
        }
        /// <summary>
        /// Sends a mail to a single recipe.
        /// </summary>
        /// <param name="to">E-mail address of the recipe.</param>
        /// <param name="from">E-mail address of the sender.</param>
        /// <param name="displayname">Name of the sender.</param>
        /// <param name="subject">Subject of the mail.</param>
        /// <param name="body">The mail itself.</param>
        public void SendMail(string to, string from, string displayname, string subject, string body, MailPriority priority)
        {
            MailMessage mail = new MailMessage();
			// MailAddressCollection.Add accepts a comma-separated list, so one string can name
			// several recipients despite the single-recipient wording.
			mail.To.Add(to);
            // UTF-8 is used to encode the display name, so non-ASCII sender names can be carried
            // in the header.
            mail.From = new MailAddress(from, displayname, Encoding.UTF8);
            mail.Subject = subject;
            mail.SubjectEncoding = Encoding.UTF8;
            mail.Body = body;
            mail.BodyEncoding = Encoding.UTF8;
            // The body is always sent as plain text; any markup in it appears literally.
            mail.IsBodyHtml = false;
			mail.Priority = priority;
 
            // The parameterless SmtpClient constructor may pick up defaults from the system.net
            // mailSettings section. The assignments below override credentials, port, host and SSL
            // with this instance's values.
            SmtpClient client = new SmtpClient();
            // The account address doubles as the user name for authentication.
            client.Credentials = new NetworkCredential(_mailaddress, _password);
			client.Port = _port;
			client.Host = _host;
			client.EnableSsl = _enableSSL;
			client.Send(mail);
           
        }
        /// <summary>
        /// Sends a mail to a single recipe.
        /// </summary>
        /// <param name="body">The mail itself.</param>
        /// <remarks>
        /// Sends a mail based on the setings in the configuration file.
        /// Use this if you want to send a mail based on your configuration file.
        /// </remarks>
        public void SendMail(string body)
        {
            // This path needs DefaultSendSettings from a file, which exists only when a
            // configuration-file constructor was used.
            if (_configurationfile == null)
            {
                throw new NotSupportedException("Configurationfile has not been set.");
            }

            // The file is reopened and parsed on every call, so each send reflects the file's
            // current contents.
            ConfigHelper Confighelper = new ConfigHelper(_configurationfile);

            XmlNode mailsettings = Confighelper.GetNodeFromConfig("//MailSettings");
            XmlNode defaultsender = Confighelper.GetChildNode(mailsettings, "DefaultSendSettings");
            string to = Confighelper.GetChildNodeValueFromKey(defaultsender, "to");
            string from = Confighelper.GetChildNodeValueFromKey(defaultsender, "from");
            string displayname =Confighelper.GetChildNodeValueFromKey(defaultsender, "displayname");
            // All four default keys must be present. A missing add element throws
            // ConfigurationErrorsException before any message is built.
            string subject = Confighelper.GetChildNodeValueFromKey(defaultsender, "subject");
            
            MailMessage mail = new MailMessage();
            mail.To.Add(to);
            mail.From = new MailAddress(from, displayname, Encoding.UTF8);
            mail.Subject = subject;
            mail.SubjectEncoding = Encoding.UTF8;
            mail.Body = body;
            mail.BodyEncoding = Encoding.UTF8;
            mail.IsBodyHtml = false;
            // Config-based overloads always use High priority. Only the overloads taking a
            // MailPriority argument let the caller choose.
            mail.Priority = MailPriority.High;

            SmtpClient client = new SmtpClient();
            client.Credentials = new NetworkCredential(_mailaddress, _password);
            client.Port = _port;
            client.Host = _host;
            client.EnableSsl = _enableSSL;
            client.Send(mail);

        }

        /// <summary>
        /// Sends a mail to a single recipe.
        /// </summary>
        /// <param name="body">The mail itself.</param>
        /// <param name="displayname">Name of the sender.</param>
        /// <remarks>
        /// Sends a mail based on the setings in the configuration file.
        /// With parameters to overwrite some of the default sender.
        /// </remarks>
        public void SendMail(string body, string displayname)
        {
            if (_configurationfile == null)
            {
                throw new NotSupportedException("Configurationfile has not been set.");
            }

            ConfigHelper Confighelper = new ConfigHelper(_configurationfile);

            XmlNode mailsettings = Confighelper.GetNodeFromConfig("//MailSettings");
            XmlNode defaultsender = Confighelper.GetChildNode(mailsettings, "DefaultSendSettings");
            // Here displayname comes from the argument, so the "displayname" key is not required
            // in this path.
            string to = Confighelper.GetChildNodeValueFromKey(defaultsender, "to");
            string from = Confighelper.GetChildNodeValueFromKey(defaultsender, "from");
            string subject = Confighelper.GetChildNodeValueFromKey(defaultsender, "subject");

            MailMessage mail = new MailMessage();
            mail.To.Add(to);
            mail.From = new MailAddress(from, displayname, Encoding.UTF8);
            mail.Subject = subject;
            mail.SubjectEncoding = Encoding.UTF8;
            mail.Body = body;
            mail.BodyEncoding = Encoding.UTF8;
            mail.IsBodyHtml = false;
            mail.Priority = MailPriority.High;

            SmtpClient client = new SmtpClient();
            client.Credentials = new NetworkCredential(_mailaddress, _password);
            client.Port = _port;
            client.Host = _host;
            client.EnableSsl = _enableSSL;
            client.Send(mail);
        }

        /// <summary>
        /// Sends a mail to a single recipe.
        /// </summary>
        /// <param name="body">The mail itself.</param>
        /// <param name="displayname">Name of the sender.</param>
        /// <param name="subject">Subject of the mail.</param>
        /// <remarks>
        /// Sends a mail based on the setings in the configuration file.
        /// With parameters to overwrite some of the default sender.
        /// </remarks>
        public void SendMail(string body, string displayname, string subject)
        {
            if (_configurationfile == null)
            {
                throw new NotSupportedException("Configurationfile has not been set.");
            }

            ConfigHelper Confighelper = new ConfigHelper(_configurationfile);

            XmlNode mailsettings = Confighelper.GetNodeFromConfig("//MailSettings");
            XmlNode defaultsender = Confighelper.GetChildNode(mailsettings, "DefaultSendSettings");
            // Only "to" and "from" are read here. Both subject and display name come from the
            // arguments.
            string to = Confighelper.GetChildNodeValueFromKey(defaultsender, "to");
            string from = Confighelper.GetChildNodeValueFromKey(defaultsender, "from");

            MailMessage mail = new MailMessage();
            mail.To.Add(to);
            mail.From = new MailAddress(from, displayname, Encoding.UTF8);
            mail.Subject = subject;
            mail.SubjectEncoding = Encoding.UTF8;
            mail.Body = body;
            mail.BodyEncoding = Encoding.UTF8;
            mail.IsBodyHtml = false;
            mail.Priority = MailPriority.High;

            SmtpClient client = new SmtpClient();
            client.Credentials = new NetworkCredential(_mailaddress, _password);
            client.Port = _port;
            client.Host = _host;
            client.EnableSsl = _enableSSL;
            client.Send(mail);
        }

        /// <summary>
        /// Sends a mail asynchronously with an event as callback method.
        /// </summary>
        /// <param name="body">The mail itself.</param>
        /// <param name="callback">Event handler callback that will be run when the mail has been sent.</param>
        public void SendMailAsync(string body, EventHandler callback)
        {
            // Like the synchronous overloads, this reads DefaultSendSettings from the stored
            // configuration file on each call.
            ConfigHelper Confighelper = new ConfigHelper(_configurationfile);

            XmlNode mailsettings = Confighelper.GetNodeFromConfig("//MailSettings");
            XmlNode defaultsender = Confighelper.GetChildNode(mailsettings, "DefaultSendSettings");
            string to = Confighelper.GetChildNodeValueFromKey(defaultsender, "to");
            string from = Confighelper.GetChildNodeValueFromKey(defaultsender, "from");
            string displayname = Confighelper.GetChildNodeValueFromKey(defaultsender, "displayname");
            string subject = Confighelper.GetChildNodeValueFromKey(defaultsender, "subject");

            MailMessage mail = new MailMessage();
            mail.To.Add(to);
            mail.From = new MailAddress(from, displayname, Encoding.UTF8);
            mail.Subject = subject;
            mail.SubjectEncoding = Encoding.UTF8;
            mail.Body = body;
            mail.BodyEncoding = Encoding.UTF8;
            mail.IsBodyHtml = false;
            mail.Priority = MailPriority.High;

            SmtpClient client = new SmtpClient();
            client.Credentials = new NetworkCredential(_mailaddress, _password);
            client.Port = _port;
            client.Host = _host;
            client.EnableSsl = _enableSSL;

            // The EventHandler is adapted to SendCompletedEventHandler through its Invoke method.
            // The callback receives the AsyncCompletedEventArgs typed as EventArgs and must cast
            // it to read Error or Cancelled.
            client.SendCompleted += new SendCompletedEventHandler(callback.Invoke);
            client.SendAsync(mail, null);
        }

        /// <summary>
        /// Sends a mail asynchronously with an event as callback method.
        /// </summary>
        /// <param name="to">E-mail address of the recipe.</param>
        /// <param name="from">E-mail address of the sender.</param>
        /// <param name="displayname">Name of the sender.</param>
        /// <param name="subject">Subject of the mail.</param>
        /// <param name="body">The mail itself.</param>
        /// <param name="priority">Priority of the mail</param>
        /// <param name="callback">Event handler callback that will be run when the mail has been sent</param>
        public void SendMailAsync(string to, string from, string displayname, string subject, string body, MailPriority priority,EventHandler callback)
        {
            MailMessage mail = new MailMessage();
            mail.To.Add(to);
            mail.From = new MailAddress(from, displayname, Encoding.UTF8);
            mail.Subject = subject;
            mail.SubjectEncoding = Encoding.UTF8;
            mail.Body = body;
            mail.BodyEncoding = Encoding.UTF8;
            mail.IsBodyHtml = false;
            mail.Priority = priority;

            SmtpClient client = new SmtpClient();
            client.Credentials = new NetworkCredential(_mailaddress, _password);
            client.Port = _port;
            client.Host = _host;
            client.EnableSsl = _enableSSL;

            // A null callback throws NullReferenceException here, because Invoke is bound on the
            // callback reference.
            client.SendCompleted += new SendCompletedEventHandler(callback.Invoke);
            client.SendAsync(mail, null);
        }
    
    }
}
