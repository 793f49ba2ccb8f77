// Zastępstwo usługi licencji i aktywacji producenta programu: ta usługa zawsze odmawia (nie zna żadnej licencji).
// Tu tylko dane programu, które opisują dodatek w nagłówkach, stopce i oknie "O programie".
namespace ApiNexoDodatki
{
    public class DaneProgramu
    {
        public string Nazwa { get; set; }
        public string Symbol { get; set; }
        public string Wersja { get; set; }
    }
}
