using System;
using System.Runtime.Versioning;
using ERPnexo;
using Microsoft.Data.SqlClient;

namespace modul_nexo.Serwis
{
    /// <summary>
    /// Integracja ze Sferą Subiekta nexo — uruchomienie NexoHelper i logowanie operatora —
    /// oraz połączenie z bazą SQL po zapisanych danych.
    /// </summary>
    [SupportedOSPlatform("windows10.0.17763.0")]
    public static class PolaczenieNexo
    {
        /// <summary>
        /// Uruchamia Sferę Subiekta nexo i loguje operatora.
        /// </summary>
        public static NexoHelper Uruchom()
        {
            // Ewentualna stara sfera z poprzedniego uruchomienia musi zniknąć,
            // inaczej druga UruchomSfere wywali się na "już uruchomiona".
            try { UstawieniaGlobalne.NexoHelper?.ZakonczSfere(); } catch { }

            // Registered globally before starting, so the next Uruchom can shut this sphere down
            // even if start or login below fails.
            NexoHelper nexo = new NexoHelper();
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
                // Rewrapped with a Polish prefix; the caller gets the message text only.
                throw new Exception("Błąd podczas uruchamiania Sfery Subiekta nexo PRO:\n\n" + ex.Message);
            }

            try
            {
                // Login runs only after the sphere has started. A login failure leaves the started
                // sphere registered in UstawieniaGlobalne.
                nexo.ZalogujOperatoraSfery(DanePolaczeniaZeStartu.LoginNexo, DanePolaczeniaZeStartu.HasloNexo);
            }
            catch (Exception ex)
            {
                throw new Exception("Błąd podczas logowania operatora nexo:\n\n" + ex.Message);
            }

            return nexo;
        }

        /// <summary>
        /// Buduje ConnectionString do SQL Servera (Microsoft.Data.SqlClient)
        /// </summary>
        public static string PolaczenieSql(string serwer, bool autentykacjaWindows, string uzytkownik, string haslo)
        {
            // The builder quotes values, so a password containing ';' or '=' does not break the
            // string.
            SqlConnectionStringBuilder budowniczy = new SqlConnectionStringBuilder
            {
                DataSource = serwer
            };

            if (autentykacjaWindows)
            {
                // With Windows authentication the user and password arguments are not used.
                budowniczy.IntegratedSecurity = true;
            }
            else
            {
                budowniczy.IntegratedSecurity = false;
                budowniczy.UserID = uzytkownik;
                budowniczy.Password = haslo;
            }

            // SQL Express potrafi mieć problem z walidacją certyfikatu serwera
            budowniczy.TrustServerCertificate = true;
            // Optional: the client does not require encryption.
            budowniczy.Encrypt = Microsoft.Data.SqlClient.SqlConnectionEncryptOption.Optional;

            return budowniczy.ConnectionString;
        }

        /// <summary>
        /// Pobiera numer wersji Subiekta nexo z podmiotu i zwraca ją jako string,
        /// lub gdy nie uda się pobrać — null.
        /// </summary>
        public static string WersjaPodmiotu(string connectionString, string baza)
        {
            string wersja = null;

            // A blank database name returns null before any connection is made.
            if (string.IsNullOrWhiteSpace(baza))
            {
                return null;
            }

            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                try
                {
                    conn.Open();

                    // The name goes in brackets with ']' doubled, e.g. "a]b" becomes "[a]]b]", so
                    // it is quoted as one identifier.
                    string bazaSql = "[" + baza.Replace("]", "]]") + "]";
                    using (SqlCommand cmd = new SqlCommand($"select VersionMajor, VersionMinor, VersionBuild, VersionRevision from {bazaSql}.[InsLauncher].[InstalledProducts]", conn))
                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        // With several rows the last one read wins; with no rows the result is
                        // null.
                        while (reader.Read())
                        {
                            wersja = reader["VersionMajor"]?.ToString() + "." +
                                     reader["VersionMinor"]?.ToString() + "." +
                                     reader["VersionBuild"]?.ToString() + "." +
                                     reader["VersionRevision"]?.ToString();
                        }
                    }
                }
                catch
                {
                    // Any failure, such as connection, missing database or missing table, gives
                    // null, the same as an unknown version.
                    return null;
                }
            }

            return wersja;
        }
    }
}
