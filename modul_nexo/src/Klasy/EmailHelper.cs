using System;
using System.IO;
using System.Net.Sockets;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using modul_nexo.Serwis;

namespace modul_nexo.Klasy
{
    /// <summary>Wysyłka wiadomości HTML kontem SMTP profilu.</summary>
    public static class EmailHelper
    {
        /// <summary>Ile czekać na odpowiedź serwera SMTP, zanim wysyłka zostanie uznana za timeout.</summary>
        public const int TIMEOUT_SMTP_MS = 30000;

        /// <summary>
        /// Wysyła wiadomość HTML z opcjonalnym załącznikiem (<c>null</c> = bez załącznika).
        /// <paramref name="doklejStopke"/> — stopka reklamowa jak w wysyłce do kontrahenta (gdy <see cref="StopkaReklamowa.CzyDoklejac"/>),
        /// <paramref name="kopiaUkryta"/> — ukryta kopia na adres <see cref="Profil.Email_KopiaUkryta"/>, gdy podany.
        /// Serwer, który nie odpowiada: <see cref="BladTimeoutSmtp"/>.
        /// </summary>
        public static void WyslijWiadomoscZZalacznikiem(Profil profil, string adres, string temat, string trescHtml, string zalacznik,
                                                        bool doklejStopke = false, bool kopiaUkryta = false)
        {
            MimeMessage wiadomosc = new MimeMessage();
            wiadomosc.From.Add(MailboxAddress.Parse(profil.Email_User));
            wiadomosc.To.Add(MailboxAddress.Parse(adres.Trim()));
            if (kopiaUkryta && !string.IsNullOrWhiteSpace(profil.Email_KopiaUkryta))
                wiadomosc.Bcc.Add(MailboxAddress.Parse(profil.Email_KopiaUkryta.Trim()));
            wiadomosc.Subject = temat ?? "";

            BodyBuilder tresc = new BodyBuilder
            {
                HtmlBody = doklejStopke && StopkaReklamowa.CzyDoklejac(profil) ? StopkaReklamowa.Doklej(trescHtml) : trescHtml ?? ""
            };
            if (!string.IsNullOrEmpty(zalacznik))
                tresc.Attachments.Add(zalacznik);
            wiadomosc.Body = tresc.ToMessageBody();

            // SSL: port 465 szyfrowany od początku, inne porty przez STARTTLS.
            SecureSocketOptions ssl = !profil.Email_Ssl ? SecureSocketOptions.None
                : profil.Email_SmtpPort == 465 ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.StartTls;

            using (SmtpClient klient = new SmtpClient { Timeout = TIMEOUT_SMTP_MS })
            {
                try
                {
                    klient.Connect(profil.Email_SmtpHost, profil.Email_SmtpPort, ssl);
                    string haslo = profil.Email_Pass;
                    if (!string.IsNullOrEmpty(haslo))
                        klient.Authenticate(profil.Email_User, haslo);
                    klient.Send(wiadomosc);
                    klient.Disconnect(true);
                }
                catch (Exception ex) when (ex is TimeoutException || ex is OperationCanceledException ||
                                           (ex is IOException && ex.InnerException is SocketException { SocketErrorCode: SocketError.TimedOut }) ||
                                           ex is SocketException { SocketErrorCode: SocketError.TimedOut })
                {
                    throw new BladTimeoutSmtp($"Serwer SMTP {profil.Email_SmtpHost}:{profil.Email_SmtpPort} nie odpowiedział w ciągu {TIMEOUT_SMTP_MS / 1000} s.", ex);
                }
            }
        }
    }
}
