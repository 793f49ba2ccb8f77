using System.Runtime.CompilerServices;
using modul_nexo.Serwis;
using Xunit;

namespace modul_nexo.Testy
{
    /// <summary>Testy programu dzielą stan statyczny (ustawienia, licznik demo, sfera) — jedna kolekcja, bez równoległości.</summary>
    [CollectionDefinition("Program", DisableParallelization = true)]
    public class KolekcjaProgramu { }

    public static class ProgramTestowy
    {
        /// <summary>Katalog danych konta (ApplicationData na Linuksie) w katalogu tymczasowym — zanim cokolwiek go odczyta.</summary>
        [ModuleInitializer]
        internal static void UstawKonto()
        {
            string konto = Path.Combine(Path.GetTempPath(), "modul_nexo_konto_" + Environment.ProcessId);
            Directory.CreateDirectory(konto);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", konto);
        }

        /// <summary>Profil z wysyłką włączoną (serwer SMTP testu, ukryta kopia na archiwum) i licencją na NIP podmiotu z bazy testowej.</summary>
        public static Profil Profil(string nazwa, ProgramSerwerSmtp smtp = null) => new Profil
        {
            NazwaProfilu = nazwa, SQL_Server = "(local)", ERP_Operator = "Szef",
            Email_WlaczWysylke = true, Email_SmtpHost = "127.0.0.1", Email_SmtpPort = smtp?.Port ?? 25, Email_Ssl = false,
            Email_User = "biuro@firma.test", Email_KopiaUkryta = "archiwum@firma.test", Licencja_NIP = "525-224-84-81"
        };

        /// <summary>Zapisane ustawienia programu z podanymi profilami (pierwszy aktywny).</summary>
        public static void ZapiszUstawienia(params Profil[] profile)
        {
            UIManager.Wczytaj();
            UIManager.Ustawienia.Profile = profile.ToList();
            UIManager.Ustawienia.Aktywny = profile[0];
            UIManager.Zapisz();
        }

        /// <summary>Tryb wsadowy tak, jak uruchamia go App: słownik przełączników bez rozróżniania wielkości liter.</summary>
        public static Task<int> Wsad(params string[] przelaczniki)
        {
            var args = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < przelaczniki.Length; i += 2) args[przelaczniki[i]] = przelaczniki[i + 1];
            return new TrybWsadowy(args).UruchomAsync();
        }

        public static string LogWsadu(string profil, string akcja) => File.ReadAllText(TrybWsadowy.SciezkaLoguPrzebiegu(profil, akcja));

        /// <summary>Baza zastępstwa SDK z operatorem bez hasła (hasła z profilu na Linuksie nie odszyfrują się) i sfera uruchomiona jak w module URUCHOM.</summary>
        public static void UruchomSfere(Profil profil, InsERT.Moria.Sfera.Baza baza)
        {
            baza.Operatorzy[0].Haslo = "";
            profil.SQL_Database = baza.Zapisz();
            DanePolaczeniaZeStartu.Ustaw(profil.SQL_Server, profil.SQL_Database, profil.ERP_Operator, profil.ERP_OperatorPass,
                                         profil.SQL_Authentication, profil.SQL_User, profil.SQL_Pass);
            PolaczenieNexo.Uruchom();
            UstawieniaGlobalne.NexoUruchomione = true;
        }
    }
}
