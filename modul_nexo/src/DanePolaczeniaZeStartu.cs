namespace modul_nexo
{
    /// <summary>
    /// Dane połączenia z bazą podmiotu i logowania operatora nexo, z których <see cref="Serwis.PolaczenieNexo"/> uruchamia sferę.
    /// </summary>
    public static class DanePolaczeniaZeStartu
    {
        public static string Serwer { get; private set; }
        public static string Baza { get; private set; }
        public static string LoginNexo { get; private set; }
        public static string HasloNexo { get; private set; }
        /// <summary>true = logowanie do SQL kontem Windows.</summary>
        public static bool Autentykacja { get; private set; }
        public static string BazaUser { get; private set; }
        public static string BazaPassword { get; private set; }

        public static void Ustaw(string serwer, string baza, string loginNexo, string hasloNexo, bool autentykacja, string bazaUser, string bazaPassword)
        {
            Serwer = serwer;
            Baza = baza;
            LoginNexo = loginNexo;
            HasloNexo = hasloNexo;
            Autentykacja = autentykacja;
            BazaUser = bazaUser;
            BazaPassword = bazaPassword;
        }
    }
}
