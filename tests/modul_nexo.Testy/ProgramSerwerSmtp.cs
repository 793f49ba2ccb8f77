/*
 * Runs a minimal SMTP server on loopback for tests. The listener binds port 0 so the OS picks a
 * free port, which is exposed in Port for the profile's SMTP settings. A background task accepts
 * one connection at a time and runs a line-based session. Each body received after DATA is parsed
 * with MimeKit and queued in Odebrane together with that transaction's RCPT addresses, so tests
 * can check blind-copy recipients that never appear in the headers. Dispose stops the listener,
 * which makes the pending accept throw and ends the loop.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using MimeKit;

namespace modul_nexo.Testy
{
    /// <summary>
    /// Mały serwer SMTP na 127.0.0.1 (port wolny, wybrany przez system): przyjmuje każdą wiadomość i ją zapamiętuje.
    /// </summary>
    public sealed class ProgramSerwerSmtp : IDisposable
    {
        private readonly TcpListener nasluch = new TcpListener(IPAddress.Loopback, 0);

        public int Port { get; }
        /// <summary>
        /// This is a concurrent queue because the background task writes to it while the test
        /// thread reads it.
        /// </summary>
        public ConcurrentQueue<(MimeMessage Wiadomosc, List<string> Odbiorcy)> Odebrane { get; } = new();

        public ProgramSerwerSmtp()
        {
            nasluch.Start();
            Port = ((IPEndPoint)nasluch.LocalEndpoint).Port;
            Task.Run(Obsluguj);
        }

        private async Task Obsluguj()
        {
            while (true)
            {
                TcpClient klient;
                // After Dispose stops the listener, the pending accept throws and the loop ends
                // here.
                try { klient = await nasluch.AcceptTcpClientAsync(); }
                catch { return; }
                // Sessions run one after another, so a second client waits until the first one
                // disconnects.
                using (klient)
                    try { Sesja(klient.GetStream()); } catch (IOException) { }
            }
        }

        private void Sesja(NetworkStream strumien)
        {
            // Latin1 maps every byte to exactly one char, so 8-bit message bytes survive unchanged
            // when the body is turned back into bytes for parsing.
            var czytnik = new StreamReader(strumien, Encoding.Latin1);
            // AutoFlush sends each reply at once, and CRLF is the line ending SMTP requires.
            var pisarz = new StreamWriter(strumien, Encoding.Latin1) { NewLine = "\r\n", AutoFlush = true };
            var odbiorcy = new List<string>();
            pisarz.WriteLine("220 localhost");
            string linia;
            while ((linia = czytnik.ReadLine()) != null)
            {
                string polecenie = linia.Split(' ')[0].ToUpperInvariant();
                if (polecenie == "QUIT") { pisarz.WriteLine("221 Bye"); return; }
                if (polecenie == "RCPT") odbiorcy.Add(linia.Substring(linia.IndexOf('<') + 1).TrimEnd('>'));
                // Every other command, such as EHLO, MAIL or RSET, is simply answered with 250.
                if (polecenie != "DATA") { pisarz.WriteLine("250 OK"); continue; }

                pisarz.WriteLine("354 Dalej");
                var tresc = new StringBuilder();
                // Lines are read until one consisting of a single dot. A leading dot is dropped to
                // undo dot-stuffing.
                while ((linia = czytnik.ReadLine()) != ".")
                    tresc.Append(linia.StartsWith('.') ? linia.Substring(1) : linia).Append("\r\n");
                Odebrane.Enqueue((MimeMessage.Load(new MemoryStream(Encoding.Latin1.GetBytes(tresc.ToString()))), odbiorcy));
                // A fresh list is used for the next transaction, so the queued entry keeps only
                // its own recipients.
                odbiorcy = new List<string>();
                pisarz.WriteLine("250 OK");
            }
        }

        public void Dispose() => nasluch.Stop();
    }
}
