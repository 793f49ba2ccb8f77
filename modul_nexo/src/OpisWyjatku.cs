using System;
using System.Collections.Generic;
using System.Linq;

namespace ERPnexo
{
    /// <summary>Opis wyjątku razem z wyjątkami wewnętrznymi (przyczyną bywa dopiero najgłębszy).</summary>
    public static class OpisWyjatku
    {
        /// <summary>Komunikaty całego łańcucha w jednej linii — do logów.</summary>
        public static string WJednejLinii(Exception ex) =>
            string.Join(" → ", Lancuch(ex).Select(e => e.Message.Replace("\r", " ").Replace("\n", " ").Trim()));

        /// <summary>Cały łańcuch, każdy wyjątek w osobnej linii z nazwą typu — do okna z wynikiem.</summary>
        public static string Pelny(Exception ex) =>
            string.Join(Environment.NewLine, Lancuch(ex).Select(e => e.GetType().Name + ": " + e.Message));

        static IEnumerable<Exception> Lancuch(Exception ex)
        {
            for (Exception e = ex; e != null; e = e.InnerException)
                yield return e;
        }
    }
}
