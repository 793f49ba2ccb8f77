// Zastępstwo SDK systemu ERP: wydruki dokumentów i ich eksport do małego, prawdziwego pliku PDF.
using System.Globalization;
using System.Text;
using InsERT.Moria.ModelDanych;
using InsERT.Moria.Sfera;
using InsERT.Moria.Wydruki.Enums;

namespace InsERT.Moria.Wydruki.Enums
{
    public enum TypWzorcaWydruku
    {
        WydrukDokumentu
    }
}

namespace InsERT.Moria.Wydruki
{
    public class WzorzecWydruku
    {
        public string Nazwa { get; set; }
    }

    public class ParametryDrukowania
    {
        public IEnumerable<WzorzecWydruku> DostepneWzorce { get; internal set; }
        public WzorzecWydruku WybranyWzorzec { get; set; }
        public string NazwaDokumentuUzytkownika { get; set; }
        public string SciezkaEksportu { get; set; }
        public bool ZastapPliki { get; set; }
    }

    public interface IWydruk : IDisposable
    {
        object ObiektDoWydruku { get; set; }
        ParametryDrukowania ParametryDrukowania { get; }
        void Eksport();
    }

    public interface IWydruki
    {
        IWydruk Utworz(TypWzorcaWydruku typ);
    }

    internal class MenedzerWydrukow : IWydruki
    {
        private readonly Baza baza;

        public MenedzerWydrukow(Baza baza) => this.baza = baza;

        /// <summary>
        /// The template type is ignored. Every print offers the template names stored in the
        /// database, with the first one preselected.
        /// </summary>
        public IWydruk Utworz(TypWzorcaWydruku typ) => new Wydruk(baza);
    }

    internal class Wydruk : IWydruk
    {
        public Wydruk(Baza baza)
        {
            var wzorce = baza.Wzorce.Select(x => new WzorzecWydruku { Nazwa = x }).ToList();
            ParametryDrukowania = new ParametryDrukowania { DostepneWzorce = wzorce, WybranyWzorzec = wzorce.FirstOrDefault() };
        }

        public object ObiektDoWydruku { get; set; }
        public ParametryDrukowania ParametryDrukowania { get; }

        /// <summary>
        /// Instead of rendering the chosen template, export writes a one-page PDF with four text
        /// lines: the number, the buyer, the gross value and the selected template's name.
        /// </summary>
        public void Eksport()
        {
            var dokument = (DokumentDS)ObiektDoWydruku;
            string plik = Path.Combine(ParametryDrukowania.SciezkaEksportu, ParametryDrukowania.NazwaDokumentuUzytkownika + ".pdf");
            if (File.Exists(plik) && !ParametryDrukowania.ZastapPliki)
                throw new IOException($"Plik {plik} już istnieje.");
            File.WriteAllBytes(plik, Pdf(new[]
            {
                $"Dokument: {dokument.NumerWewnetrzny.PelnaSygnatura}",
                $"Nabywca: {dokument.Podmiot?.NazwaSkrocona}",
                $"Wartosc brutto: {dokument.WartoscBrutto.ToString("0.00", CultureInfo.InvariantCulture)} {dokument.Waluta?.Symbol}",
                $"Wzorzec: {ParametryDrukowania.WybranyWzorzec?.Nazwa}"
            }));
        }

        // jedna strona A4, tekst czcionką Helvetica; znaki spoza ASCII zastąpione '?'
        private static byte[] Pdf(IEnumerable<string> linie)
        {
            var tresc = new StringBuilder("BT /F1 12 Tf 50 800 Td 16 TL\n");
            foreach (var linia in linie)
            {
                var tekst = new string(linia.Select(z => z < 128 ? z : '?').ToArray()).Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
                tresc.Append($"({tekst}) Tj T*\n");
            }
            tresc.Append("ET");
            string[] obiekty =
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
                $"<< /Length {tresc.Length} >>\nstream\n{tresc}\nendstream"
            };
            var pdf = new StringBuilder("%PDF-1.4\n");
            var pozycje = new List<int>();
            for (int i = 0; i < obiekty.Length; i++)
            {
                pozycje.Add(pdf.Length);
                pdf.Append($"{i + 1} 0 obj\n{obiekty[i]}\nendobj\n");
            }
            int xref = pdf.Length;
            pdf.Append($"xref\n0 {obiekty.Length + 1}\n0000000000 65535 f \n");
            foreach (var p in pozycje)
                pdf.Append($"{p:D10} 00000 n \n");
            pdf.Append($"trailer\n<< /Size {obiekty.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
            return Encoding.ASCII.GetBytes(pdf.ToString());
        }

        public void Dispose() { }
    }
}
