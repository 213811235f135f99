using System;
using System.Net.Mail;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Linq;
using System.IO;
using System.Net;

namespace garmeTo
{
/// <summary>
/// SMTP settings. Port 0 keeps the SmtpClient default. A copy is made field by field through kopie,
/// so a new field must be added there too.
/// </summary>
public class ClassEMailEinstellungen
    {
    public string actEMailAbsender;
    public string actSMTPHost;
    public int actSMTPPort = 465;
    public string actSMTPBenutzer;
    public string actSMTPKennwort;
    public bool actSMTPSSL = true;

    public ClassEMailEinstellungen kopie()
        {
        return new ClassEMailEinstellungen {actEMailAbsender = actEMailAbsender,
            actSMTPHost = actSMTPHost,
            actSMTPPort = actSMTPPort,
            actSMTPBenutzer = actSMTPBenutzer,
            actSMTPKennwort = actSMTPKennwort,
            actSMTPSSL = actSMTPSSL };
        }

    /// <summary>
    /// Requires only a sender and a host. The user and password are optional, and anonymous SMTP is
    /// used without a user.
    /// </summary>
    public void check()
        {
        if (string.IsNullOrEmpty(actEMailAbsender) || string.IsNullOrEmpty(actSMTPHost))
            {
            throw (new Exception("Einstellungen für den Mail Versand nicht vollständig!"));
            }
        }
    }
public static class ModulEMail
    {
    public const int DefaultSendTimeoutMilliseconds = 10000;

    //sendet E-Mail über den SMTP-Server aus den Einstellungen
    //Rückgabewert ist die versendete Nachricht im Rohformat (Stream)
    public static Stream sendMail(ClassEMailEinstellungen emailEinstellungen,
                                string empfänger,
                                string cc,
                                string bcc,
                                string betreff,
                                string htmlText,
                                string plainText = "",
                                string[] anhänge = null,
                                int timeoutMilliseconds = DefaultSendTimeoutMilliseconds)
    {
        System.Net.Mail.SmtpClient smtp;



        //Leerstring = keine Mail
        //kein '@' und kein '.' = keine gültige E-Mail
        if (string.IsNullOrEmpty(empfänger))
        {
            // An empty recipient sends nothing and returns null. The caller must handle null.
            return null;
        }

        //Empfänger mit Semikolon trennen wegen BugFix für SMTP und Exchange
        var invalidMeils = Enumerable.Union(Enumerable.Union(new[] { empfänger }, (cc ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)), (bcc ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            .Select(s => s.Trim())
            .Distinct()
            .Where(ea => !validateEmail(ea));

        // The main recipient is checked as a single address, while cc and bcc are split at
        // semicolons. One invalid address rejects the whole mail before anything is built.
        if (invalidMeils.Any())
            throw new ClassHttpException($"Ungültige E-Mail Adresse", HttpStatusCode.BadRequest, "");

        MailMessage msg = new System.Net.Mail.MailMessage(emailEinstellungen.actEMailAbsender, empfänger, betreff, plainText);

        if (!string.IsNullOrEmpty(cc))
        {
            // MailMessage accepts a comma-separated list here, so the list is split at semicolons
            // as for the validation above.
            msg.CC.Add(string.Join(",", cc.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)));
        }

        if (!string.IsNullOrEmpty(bcc))
        {
            msg.Bcc.Add(string.Join(",", bcc.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)));
        }

        msg.Subject = betreff;

        if (!string.IsNullOrEmpty(htmlText))
        {
            // Html Format
            AlternateView altView;
            altView = AlternateView.CreateAlternateViewFromString(htmlText);
            altView.ContentType.MediaType = "text/html";
            altView.ContentType.CharSet = "utf-8";
            msg.AlternateViews.Add(altView);
        }

        if (anhänge != null)
        {
            foreach (var anhang in anhänge)
            {
                //attachments erstellen
                msg.Attachments.Add(new Attachment(anhang));
            }
        }

        // Server definieren
        smtp = new SmtpClient();
        smtp.Host = emailEinstellungen.actSMTPHost;
        if (emailEinstellungen.actSMTPPort != 0)
        {
            smtp.Port = emailEinstellungen.actSMTPPort;
        }
        smtp.EnableSsl = emailEinstellungen.actSMTPSSL;

        // Authentifizierung
        if (!(string.IsNullOrEmpty(emailEinstellungen.actSMTPBenutzer)))
        {
            smtp.UseDefaultCredentials = false;
            smtp.Credentials = new System.Net.NetworkCredential(emailEinstellungen.actSMTPBenutzer, emailEinstellungen.actSMTPKennwort);
        }

        smtp.DeliveryMethod = System.Net.Mail.SmtpDeliveryMethod.Network;

        // BUG #1670
        // nicht von Anfang an bzw 0 als Timeout verwenden, sondern aus Registry laden, falls nicht erfolgreich, aB default Wert
        if (timeoutMilliseconds <= 0 && !int.TryParse(ModulDatentypen.nzStr(ModulRegistry.getGarmeToOptionGlobal("smtp", "timeoutmilliseconds", null)), out timeoutMilliseconds))
            timeoutMilliseconds = DefaultSendTimeoutMilliseconds;

        smtp.Timeout = timeoutMilliseconds;

        // The raw message is rebuilt after sending, so attachment streams must still be readable
        // at this point; afterwards the files of the attachments are released (Mono's
        // MailMessage.Dispose leaves them open).
        using (msg.Attachments)
        {
            smtp.Send(msg);
            return getRawMessage(msg);
        }
    }

    //prüft E-Mail Adresse mit RegEx auf gültigkeit
    public static bool validateEmail(string email)
    {
        //Gültige Zeichen
        string pattern = @"^(([^<>()[\]\\.,;:\s@\""]+(\.[^<>()[\]\\.,;:\s@\""]+)*)|(\"".+\""))@((\[[0-9]{1,3}\.[0-9]{1,3}\.[0-9]{1,3}\.[0-9]{1,3}\])|(([a-zA-Z\-0-9]+\.)+[a-zA-Z]{2,}))$";
        //Prüfung
        return Regex.IsMatch(email, pattern);
    }

    /// <summary>
    /// Serialises the message to MIME through non-public System.Net.Mail members via reflection. It
    /// depends on the framework's internal names; where they are absent (Mono), the message is
    /// written as .eml into a pickup folder instead.
    /// </summary>
    public static MemoryStream getRawMessage(MailMessage msg)
    {
        BindingFlags Flags = BindingFlags.NonPublic | BindingFlags.Instance;
        Type _mailWriterType = typeof(SmtpClient).Assembly.GetType("System.Net.Mail.MailWriter");
        if (_mailWriterType == null)
            return getRawMessagePickup(msg);

        ConstructorInfo _mailWriterConstructor =
          _mailWriterType.GetConstructor(Flags, null,
              new[] { typeof(Stream) }, null);

        MethodInfo _mailWriterCloseMethod =
          _mailWriterType.GetMethod("Close", Flags);

        MethodInfo _sendMethod = typeof(MailMessage).GetMethod("Send", Flags);

        // Some framework builds have an extra allowUnicode parameter on Send, so the parameter
        // count chooses the argument list.
        bool allowUnicode = _sendMethod.GetParameters().Length == 3;

        MemoryStream stream = new MemoryStream();
        object _mailWriter = _mailWriterConstructor.Invoke(new object[] { stream });
        _sendMethod.Invoke(msg,
            Flags,
            null,
            allowUnicode ? new object[] { _mailWriter, true, true } : new object[] { _mailWriter, true },
            null);
        // BUG #1670
        var tmpStream = new MemoryStream(stream.ToArray());

        _mailWriterCloseMethod.Invoke(_mailWriter, Flags, null, new object[] { }, null);
        return tmpStream;
        }

    // Mono: die Mail über ein Abholverzeichnis als .eml schreiben lassen
    private static MemoryStream getRawMessagePickup(MailMessage msg)
        {
        string ordner = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        Directory.CreateDirectory(ordner);
        try
            {
            // die Inhalte wurden beim Senden bereits gelesen
            foreach (AttachmentBase anhang in msg.AlternateViews.Cast<AttachmentBase>().Concat(msg.Attachments))
                anhang.ContentStream.Position = 0;
            new SmtpClient { DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory, PickupDirectoryLocation = ordner }.Send(msg);
            return new MemoryStream(File.ReadAllBytes(Directory.GetFiles(ordner)[0]));
            }
        finally
            {
            Directory.Delete(ordner, true);
            }
        }
}
}
