/*
 * Sends usage entries and error reports through UstawieniaGlobalne.ApiZenrilor.WyslijLog. Both
 * methods swallow every exception, so a failed send never reaches the caller.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Versioning;
using modul_nexo;

namespace modul_nexo.Serwis
{
    /// <summary>
    /// Statystyki użycia wysyłane do serwisu aktywacji.
    /// Bez zbierania treści maili ani odbiorców.
    /// </summary>
    [SupportedOSPlatform("windows10.0.17763.0")]
    public static class LogSerwera
    {
        /// <summary>Wysyła wpis o uruchomieniu programu (symbol, NIP licencji, wersja, IP, komputer, baza podmiotu).</summary>
        public static void WyslijLogUruchomienia(string nipLicencji, string nipPodmiotu, string bazaPodmiotu)
        {
            // This text is what gets sent if neither the public IP nor a local IPv4 address can be
            // obtained.
            string ip = "nie pobrano";
            // If the public IP lookup throws, the code falls back to the first IPv4 address of
            // this host.
            try { ip = UstawieniaGlobalne.ApiZenrilor.GetPublicIP(); } catch
            {
                try
                {
                    var ipa = Dns.GetHostEntry(Dns.GetHostName()).AddressList
                        .Where(a => a.AddressFamily == AddressFamily.InterNetwork).FirstOrDefault();
                    if (ipa != null) ip = ipa.ToString();
                }
                catch { }
            }
            try
            {
                string komputer = Dns.GetHostEntry(Dns.GetHostName()).HostName;
                string inst = bazaPodmiotu ?? "";
                // Example: with base "ABC", subject NIP "123" and licence NIP "999", inst becomes
                // "ABC(123)"; an empty or equal subject NIP leaves "ABC".
                if (!string.IsNullOrEmpty(nipPodmiotu) && nipPodmiotu != nipLicencji) inst += "(" + nipPodmiotu + ")";
                UstawieniaGlobalne.ApiZenrilor.WyslijLog(
                    UstawieniaGlobalne.Pobierz_DaneDodatku().Symbol, nipLicencji ?? "", "1.2.0", ip, komputer, inst);
            }
            catch { }
        }

        /// <summary>
        /// Zgłoszenie błędu dostosowania do serwisu aktywacji (bez treści maili klienta).
        /// </summary>
        public static void WyslijLogBleduDostosowania(string nipLicencji, string blad)
        {
            try
            {
                // The error text is percent-encoded before sending, and null becomes an empty
                // string.
                string bledy = Uri.EscapeDataString(blad ?? "");
                // The IP slot is left empty and the computer slot holds a fixed marker, so these
                // entries stand apart from launch entries.
                UstawieniaGlobalne.ApiZenrilor.WyslijLog(
                    UstawieniaGlobalne.Pobierz_DaneDodatku().Symbol, nipLicencji ?? "", "1.2.0", "", "dostosowywacz", bledy);
            }
            catch { }
        }
    }
}
