// Stand-in for the mail program that the torneTec Support Manager hands a prepared mail to: it
// writes the message, with its attachment, as an unsent mail file beside the attachment.
namespace torneTec.SupportManager
{
    using System;
    using System.IO;

    /// <summary>
    /// The mail program.
    /// </summary>
    internal static class MailClient
    {
        /// <summary>
        /// Writes the message as a .eml file beside the attachment.
        /// </summary>
        internal static void Send(string subject, string body, string attachmentPath)
        {
            string messagePath = Path.ChangeExtension(attachmentPath, ".eml");
            string name = Path.GetFileName(attachmentPath);
            File.WriteAllText(messagePath, string.Join("\r\n",
                "X-Unsent: 1",
                "Subject: " + subject,
                "MIME-Version: 1.0",
                "Content-Type: multipart/mixed; boundary=\"part\"",
                string.Empty,
                "--part",
                "Content-Type: text/plain; charset=utf-8",
                string.Empty,
                body,
                "--part",
                "Content-Type: application/zip; name=\"" + name + "\"",
                "Content-Disposition: attachment; filename=\"" + name + "\"",
                "Content-Transfer-Encoding: base64",
                string.Empty,
                Convert.ToBase64String(File.ReadAllBytes(attachmentPath), Base64FormattingOptions.InsertLineBreaks),
                "--part--",
                string.Empty));
        }
    }
}
