using System;
using System.Runtime.Versioning;
using ERPnexo;

namespace modul_nexo.Serwis
{
    /// <summary>
    /// Uruchomienie Sfery + logowanie operatora do nexo — wydzielone, żeby mogły z niego
    /// korzystać wszystkie mini-programy: UruchomSfere + ZalogujOperatoraSfery.
    /// Korzysta z danych połączenia/loginu zapisanych w <see cref="DanePolaczeniaZeStartu"/>.
    /// </summary>
    [SupportedOSPlatform("windows10.0.17763.0")]
    public static class PolaczenieNexo
    {
        /// <summary>
        /// Compared with the first dot-separated part of the version string. Example: "61.x.x.x" is
        /// below, "62.x.x.x" passes.
        /// </summary>
        public const int MINIMALNY_ROK_NEXO = 62;

        /// <summary>
        /// Uruchamia Sferę i loguje operatora. Rzuca <see cref="Exception"/> z opisem błędu
        /// (<b>nie zabija procesu</b> — wywołujący decyduje, co zrobić).
        /// </summary>
        public static NexoHelper Uruchom()
        {
            // Najpierw domknąć poprzednią sesję, zbudować nowe połączenie
            // i nadpisać nim UstawieniaGlobalne.NexoHelper.
            try { UstawieniaGlobalne.NexoHelper?.ZakonczSfere(); } catch { }
            var nexo = new NexoHelper();
            // Assigned before starting, so the global holds this helper even when a later step
            // throws.
            UstawieniaGlobalne.NexoHelper = nexo;

            try
            {
                nexo.UruchomSfere(
                    DanePolaczeniaZeStartu.Serwer,
                    DanePolaczeniaZeStartu.Baza,
                    DanePolaczeniaZeStartu.Autentykacja,
                    DanePolaczeniaZeStartu.BazaUser,
                    DanePolaczeniaZeStartu.BazaPassword);
            }
            catch (Exception ex)
            {
                // The stage is named in the message and the original exception is kept as the
                // inner one.
                throw new Exception("Błąd podczas uruchamiania Sfery Subiekta nexo PRO:\n\n" + ex.Message, ex);
            }

            try
            {
                nexo.ZalogujOperatoraSfery(
                    DanePolaczeniaZeStartu.LoginNexo,
                    DanePolaczeniaZeStartu.HasloNexo);
            }
            catch (Exception ex)
            {
                throw new Exception("Błąd podczas logowania operatora nexo:\n\n" + ex.Message, ex);
            }

            return nexo;
        }

        /// <summary>
        /// Buduje connection string do SQL Server.
        /// </summary>
        public static string PolaczenieSql(string serwer, bool autentykacjaWindows, string uzytkownik, string haslo)
        {
            var sb = new Microsoft.Data.SqlClient.SqlConnectionStringBuilder { DataSource = serwer };
            if (autentykacjaWindows)
            {
                sb.IntegratedSecurity = true;
            }
            else
            {
                sb.IntegratedSecurity = false;
                sb.UserID = uzytkownik;
                sb.Password = haslo;
            }
            // TrustServerCertificate=True — bez tego SQL Express z certyfikatem self-signed rzuca błąd
            // "The certificate chain was issued by an authority that is not trusted".
            sb.TrustServerCertificate = true;
            // Encrypt opcjonalny dla self-signed Express.
            sb.Encrypt = Microsoft.Data.SqlClient.SqlConnectionEncryptOption.Optional;
            // NeverBlock: after a failed connection the pool does not enter its blocking period,
            // so the next attempt connects again instead of failing at once with the cached error.
            sb.PoolBlockingPeriod = Microsoft.Data.SqlClient.PoolBlockingPeriod.NeverBlock;
            return sb.ConnectionString;
        }

        /// <summary>
        /// Odczytuje wersję nexo (InsLauncher.InstalledProducts) z podanej bazy.<br/>
        /// Zwraca null, jeśli nie da się odczytać (brak bazy / brak tabeli / brak uprawnień).
        /// </summary>
        public static string WersjaPodmiotu(string connectionString, string baza)
        {
            string wersja = null;
            // An empty database name returns null before any connection is opened.
            if (string.IsNullOrWhiteSpace(baza)) return null;
            using var conn = new Microsoft.Data.SqlClient.SqlConnection(connectionString);
            try
            {
                conn.Open();
                // Identifiers cannot be SQL parameters. The name is bracket-quoted with ] doubled
                // so it cannot close the identifier early.
                using var cmd = new Microsoft.Data.SqlClient.SqlCommand(
                    $"select VersionMajor, VersionMinor, VersionBuild, VersionRevision from [{baza.Replace("]", "]]")}].[InsLauncher].[InstalledProducts]", conn);
                using var dr = cmd.ExecuteReader();
                // With several rows the last one wins; with no rows the result stays null.
                while (dr.Read())
                {
                    wersja = dr["VersionMajor"]?.ToString()
                        + "." + dr["VersionMinor"]?.ToString()
                        + "." + dr["VersionBuild"]?.ToString()
                        + "." + dr["VersionRevision"]?.ToString();
                }
            }
            catch
            {
                // Any failure, including opening the connection, gives null; the using statement
                // still disposes the connection.
                return null;
            }
            return wersja;
        }

        /// <summary>True, gdy rozpoznany rok wersji &lt; <see cref="MINIMALNY_ROK_NEXO"/>.</summary>
        public static bool WersjaPonizejMinimalnej(string wersja)
            => int.TryParse((wersja ?? "").Split('.')[0], out int rok) && rok < MINIMALNY_ROK_NEXO;

        /// <summary>Dokładne, gotowe do wyświetlenia zdanie o przyczynie odmowy startu.</summary>
        public static readonly string PowodWersjaPonizejMinimalnej =
            $"Program przeznaczony jest do współpracy z nexo w wersji od {MINIMALNY_ROK_NEXO} " +
            "(jest budowany na bibliotekach tej wersji nexo). Należy zaktualizować nexo " +
            "albo pobrać starszą wersję programu.";
    }
}
