namespace modul_nexo.Serwis
{
    /// <summary>
    /// Kto aktualnie korzysta z Sfery nexo — żeby dwa mini-programy
    /// nie korzystały z nexo w tym samym czasie.
    /// </summary>
    public static class PracaModulow
    {
        static readonly object _zamek = new object();
        static string _ktoPracuje;
        public static string KtoPracuje { get { lock (_zamek) { return _ktoPracuje; } } }

        /// <summary>Próbuje zająć nexo. false = ktoś już korzysta.</summary>
        public static bool SprobujZajac(string modul)
        {
            lock (_zamek)
            {
                // Not reentrant: a module that already holds the claim also gets false.
                if (_ktoPracuje != null) return false;
                _ktoPracuje = modul;
                return true;
            }
        }

        public static void Zwolnij(string modul)
        {
            // Only the current holder can release, by string value, so a stray call with another
            // name leaves the claim in place.
            lock (_zamek) { if (_ktoPracuje == modul) _ktoPracuje = null; }
        }
    }
}
