/*
 * Builds an email settings view model by reading the email settings once from a global app
 * settings snapshot in the constructor and copying them into settable properties. The mailing and
 * authentication flags are derived from which settings are present, and the configured password
 * itself is never copied out.
 */
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Server.Mailing;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Settings
{
    public class EmailModel
    {
        public bool MailingEnabled
        {
            get;
            set;
        }

        public string FromMail
        {
            get;
            set;
        }

        public string FromMailAddress
        {
            get;
            set;
        }

        public int PredefinedSmtpProviderId
        {
            get;
            set;
        }

        public int? Port
        {
            get;
            set;
        }

        public string HostName
        {
            get;
            set;
        }

        public bool SslEnabled
        {
            get;
            set;
        }

        public bool AuthEnabled
        {
            get;
            set;
        }

        public string Username
        {
            get;
            set;
        }

        public string Password
        {
            get;
            set;
        }

        public EmailModel(IGlobalAppSettingsSnapshot settingsSnapshot)
        {
            EmailSettings emailSettings = settingsSnapshot.GetEmailSettings();

            // If no mail address is configured, both FromMail and FromMailAddress stay null.
            FromMail = emailSettings.MailAddress?.DisplayName;
            FromMailAddress = emailSettings.MailAddress?.Address;
            PredefinedSmtpProviderId = emailSettings.SmtpProviderId;
            Port = emailSettings.EmailPort;
            HostName = emailSettings.EmailHostName;
            // Mailing counts as enabled whenever a host name exists, so an empty host name still
            // yields true.
            MailingEnabled = HostName != null;
            SslEnabled = emailSettings.EmailSslEnabled;
            Username = emailSettings.EmailUsername;
            // Authentication is reported only when both username and stored password are non-null.
            AuthEnabled = Username != null && emailSettings.EmailPassword != null;
            // A fixed string is assigned here, so this value never matches the configured
            // password.
            Password = "xxxxxxxxx";
        }
    }
}
