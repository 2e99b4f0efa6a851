/*
 * Sends an HTML message to recipients given as "address|display name" strings and returns whether
 * it worked; on failure it logs the error, stores the last 50 log lines in Program.devMessage and
 * returns false. The static send never reads the instance's Host.
 */
using System;
using System.Net.Mail;

namespace stip_portal
{
    public class EmailHandler
    {
        public EmailHandler()
        {
            this.Host = StringTools.GetPath(false);
        }
        public string Host
        {
            get;
            set;
        }
        public static bool SendMail(string[] destination, string subject, string body)
        {
            try
            {
                // The parameterless SmtpClient takes its host and delivery settings from the
                // application configuration.
                SmtpClient smtpClient = new SmtpClient();
                MailMessage mailMessage = new MailMessage();
                foreach (string address in destination)
                {
                    // "dev@x|Dev" becomes address dev@x with display name Dev; an entry without
                    // '|' throws, so the catch returns false. Bcc keeps recipients hidden from
                    // each other.
                    mailMessage.Bcc.Add(new MailAddress(address.Split('|')[0], address.Split('|')[1]));
                }
                mailMessage.From = new MailAddress("stip@mail.example");
                mailMessage.Body = body;
                mailMessage.Subject = subject;
                mailMessage.BodyEncoding = System.Text.Encoding.ASCII;
                mailMessage.IsBodyHtml = true;
                smtpClient.Send(mailMessage);
                return true;
            }
            catch (Exception ex)
            {
                Logger.WriteLine("Error sending mail", false);
                Logger.WriteError(ex);
                Program.devMessage = Logger.ReadLines(50);
                return false;
            }
        }
    }
}
