namespace modul_nexo.Serwis
{
    /// <summary>
    /// Rejestr: który moduł aktualnie pracuje — tylko jeden na raz.
    /// Blokada w obrębie jednego procesu.
    /// </summary>
    public static class PracaModulow
    {
        private static readonly object _zamek = new object();
        private static string _ktoPracuje;

        public static string KtoPracuje
        {
            get { lock (_zamek) { return _ktoPracuje; } }
        }

        /// <summary>Atomowa próba zajęcia — true jeśli zajęte, false jeśli inny moduł ma wyłączność</summary>
        public static bool SprobujZajac(string modul)
        {
            lock (_zamek)
            {
                // No reentry: even the module that already holds it gets false.
                if (_ktoPracuje != null)
                {
                    return false;
                }
                _ktoPracuje = modul;
                return true;
            }
        }

        public static void Zwolnij(string modul)
        {
            lock (_zamek)
            {
                // Only the holder can release; a call with another name is ignored. Names compare
                // by string value.
                if (_ktoPracuje == modul)
                {
                    _ktoPracuje = null;
                }
            }
        }
    }
}
