/*
 * Holds one profile's settings, stored in JSON as an item of the program's profile list. Each
 * password lives on disk only in its *Enc property; the matching plain property is JsonIgnore,
 * decrypts through SzyfrowanieHasla on every get and re-encrypts on every set. Template subjects
 * and bodies start from the first entry of the matching SzablonyDomyslne list. Klonuj gives a copy
 * whose exception lists can be edited without changing the original.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using modul_nexo.Klasy;
using modul_nexo.Serwis;

namespace modul_nexo
{
    /// <summary>
    /// Profil programu: połączenie z podmiotem nexo, konto poczty, licencja, szablony i ustawienia wysyłek.
    /// Hasła zapisywane są tylko zaszyfrowane (<see cref="SzyfrowanieHasla"/>, na konto Windows).
    /// </summary>
    public class Profil
    {
        public string NazwaProfilu { get; set; } = "Domyślny";

        // Połączenie z nexo
        public string SQL_Server { get; set; } = "";
        public string SQL_Database { get; set; } = "";
        /// <summary>true = logowanie do SQL kontem Windows.</summary>
        public bool SQL_Authentication { get; set; } = true;
        public string SQL_User { get; set; } = "";
        public string SQL_PassEnc { get; set; } = "";
        [JsonIgnore] public string SQL_Pass { get => SzyfrowanieHasla.Odszyfruj(SQL_PassEnc); set => SQL_PassEnc = SzyfrowanieHasla.Zaszyfruj(value); }
        public string ERP_Operator { get; set; } = "";
        public string ERP_OperatorPassEnc { get; set; } = "";
        [JsonIgnore] public string ERP_OperatorPass { get => SzyfrowanieHasla.Odszyfruj(ERP_OperatorPassEnc); set => ERP_OperatorPassEnc = SzyfrowanieHasla.Zaszyfruj(value); }

        // Poczta
        public bool Email_WlaczWysylke { get; set; }
        public string Email_SmtpHost { get; set; } = "";
        /// <summary>
        /// With Email_Ssl true, EmailHelper uses SslOnConnect only for port 465 and STARTTLS for
        /// any other port, so this default of 587 gives STARTTLS.
        /// </summary>
        public int Email_SmtpPort { get; set; } = 587;
        public string Email_User { get; set; } = "";
        public string Email_PassEnc { get; set; } = "";
        /// <summary>
        /// EmailHelper skips SMTP authentication when this decrypts to an empty string, and then
        /// sends over the bare connection.
        /// </summary>
        [JsonIgnore] public string Email_Pass { get => SzyfrowanieHasla.Odszyfruj(Email_PassEnc); set => Email_PassEnc = SzyfrowanieHasla.Zaszyfruj(value); }
        /// <summary>
        /// When false, the SMTP connection uses no encryption, whatever the port.
        /// </summary>
        public bool Email_Ssl { get; set; } = true;
        /// <summary>Adres ukrytej kopii każdej wiadomości do kontrahenta (pusty = bez kopii).</summary>
        public string Email_KopiaUkryta { get; set; } = "";
        public string Email_KatalogPdfMonity { get; set; } = "";
        /// <summary>Bez stopki reklamowej — działa tylko z ważną licencją All Inclusive.</summary>
        public bool WylaczStopke { get; set; }

        // Licencja
        public string Licencja_NIP { get; set; } = "";
        public string Licencja_Klucz { get; set; } = "";

        // Przypomnienia
        public string Reminders_Subject { get; set; } = SzablonyDomyslne.Przypomnienia[0].Temat;
        /// <summary>
        /// Index 0 is read while each Profil is constructed, so every SzablonyDomyslne list used
        /// here must hold at least one template.
        /// </summary>
        public string Reminders_Body { get; set; } = SzablonyDomyslne.Przypomnienia[0].Tresc;
        public List<string> Reminders_Exceptions { get; set; } = new List<string>();
        public int Reminders_DaysBeforeDue { get; set; } = 3;
        public bool Reminders_Zalegle { get; set; }

        // Monit 1
        public string Monit1_Subject { get; set; } = SzablonyDomyslne.Monit1[0].Temat;
        public string Monit1_Body { get; set; } = SzablonyDomyslne.Monit1[0].Tresc;
        public List<string> Monit1_Exceptions { get; set; } = new List<string>();
        public int Monit1_DaysPastDue { get; set; } = 7;

        // Monit 2
        public string Monit2_Subject { get; set; } = SzablonyDomyslne.Monit2[0].Temat;
        public string Monit2_Body { get; set; } = SzablonyDomyslne.Monit2[0].Tresc;
        public List<string> Monit2_Exceptions { get; set; } = new List<string>();
        public int Monit2_DniOdMonitu1 { get; set; } = 7;

        // Raport z trybu wsadowego
        public bool Logi_WysylajRaport { get; set; }
        public string Logi_AdresAdmina { get; set; } = "";
        /// <summary>
        /// A settings file without this value leaves the enum's zero value.
        /// </summary>
        public ETrybRaportu Logi_Tryb { get; set; }

        // Wzorce wydruku PDF (pusty = domyślny wzorzec nexo)
        public string WzorzecWydruku { get; set; } = "";
        public string WzorzecWydrukuZRabatem { get; set; } = "";

        /// <summary>Kopia profilu z własnymi listami wyjątków.</summary>
        public Profil Klonuj()
        {
            // MemberwiseClone is shallow. The strings can be shared because they are immutable,
            // but the three lists would be the same objects, so each one is replaced below.
            Profil kopia = (Profil)MemberwiseClone();
            // A null list in the source becomes an empty list in the copy, where passing null to
            // the List constructor would throw.
            kopia.Reminders_Exceptions = new List<string>(Reminders_Exceptions ?? new List<string>());
            kopia.Monit1_Exceptions = new List<string>(Monit1_Exceptions ?? new List<string>());
            kopia.Monit2_Exceptions = new List<string>(Monit2_Exceptions ?? new List<string>());
            return kopia;
        }
    }
}
