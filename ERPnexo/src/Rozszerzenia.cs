using InsERT.Mox.ObiektyBiznesowe;
using System.Linq;

namespace ERPnexo
{
    /// <summary>
    /// Błędy ostatniego nieudanego zapisu obiektu nexo
    /// </summary>
    public static class Rozszerzenia
    {
        [ThreadStatic]
        private static string bledy;

        /// <summary>
        /// Zbiera błędy obiektu, którego Zapisz() się nie powiódł
        /// </summary>
        public static void WypiszBledy(this IObiektBiznesowy obiekt)
        {
            bledy = string.Join("; ", obiekt.Bledy.Where(x => !string.IsNullOrWhiteSpace(x)));
        }

        public static string getBledy()
        {
            return bledy ?? "";
        }
    }
}
