/*
 * Static helpers for splitting strings at a separator, checking and cleaning file names, and
 * grouping chart points by time period. The chart grouping first builds a fixed set of empty
 * slots, then adds each input item's value into its matching slot and increments that slot's
 * count. Input items that match no slot are dropped.
 */
using Microsoft.VisualBasic;
using System;
using System.Collections.Generic;
using System.Linq;
using ERPnexo.KlasyResp;
using System.IO;

namespace ERPnexo
{
    static class Funkcje
    {
        public static string PobierzNazwePrzedSeparatorem(string str, string separator)
        {
            // If the separator is missing (-1) or at index 0, the result is an empty string; for
            // example, "abc:def" with ":" gives "abc", but ":def" gives "".
            int pozSeparatora = str.IndexOf(separator);
            if (pozSeparatora > 0)
                return str.Substring(0, pozSeparatora);
            return "";
        }

        public static string PobierzNazwePoSeparatorze(string str, string separator)
        {
            // The substring starts one character past the separator's start, so for a
            // one-character separator the result begins right after it; "abc:def" with ":" gives
            // "def".
            int pozSeparatora = str.IndexOf(separator);
            if (pozSeparatora > 0 && pozSeparatora + 1 <= str.Length)
                return str.Substring(pozSeparatora + 1);
            return "";
        }

        /// <summary>
        /// Funkcja określa, jaki rodzaj okresu jest pobierany (np. dni, miesiące), a następnie przetwarza listę przekazanych obiektów typu PozycjaWykresu
        /// (PozycjaWykresu to klasa określająca pojedynczy element wykresu z wartością) i zwraca listę zgrupowaną w odpowiednich interwałach czasowych.
        /// </summary>
        /// <exception cref="Exception"></exception>
        public static List<ERPnexo.KlasyResp.PozycjaWykresu> GrupujListeNaWykres(List<ERPnexo.KlasyResp.PozycjaWykresu> lista, ERPnexo.KlasyResp.ERodzajOkresu rodzajOkresu, DateTime dataOkresStart)
        {
            if (rodzajOkresu == ERodzajOkresu.Tydzien)
            {
                List<ERPnexo.KlasyResp.PozycjaWykresu> wynik = new List<ERPnexo.KlasyResp.PozycjaWykresu>();

                DateTime dat = dataOkresStart;
                // Builds seven daily slots (LP 1 to 7) starting at dataOkresStart, each labelled
                // with the abbreviated day name of the current culture.
                for (int i = 1; i < 8; i++)
                {
                    wynik.Add(new ERPnexo.KlasyResp.PozycjaWykresu()
                    {
                        LP = i,
                        Wartosc = 0,
                        Etykieta = dat.ToString("ddd"),
                        Data = dat,
                    });
                    dat = dat.AddDays(1);
                }

                foreach (ERPnexo.KlasyResp.PozycjaWykresu poz in lista)
                {
                    // Matching uses exact DateTime equality, so an entry whose time of day differs
                    // from its slot's time (taken from dataOkresStart) is not counted.
                    var doAktualizacji = wynik.FirstOrDefault(x => x.Data == poz.Data);
                    if (doAktualizacji != null)
                    {
                        doAktualizacji.Wartosc += poz.Wartosc;
                        doAktualizacji.Ilosc += 1;
                    }
                }

              
                return wynik;

            }
            else if (rodzajOkresu == ERodzajOkresu.Miesiac)
            {
                List<ERPnexo.KlasyResp.PozycjaWykresu> wynik = new List<ERPnexo.KlasyResp.PozycjaWykresu>();
                // Monthly mode always covers January to December of the start date's year,
                // whatever month dataOkresStart falls in.
                DateTime dat = new DateTime(dataOkresStart.Year, 1, 1);
                for (int i = 1; i < 13; i++)
                {
                    wynik.Add(new ERPnexo.KlasyResp.PozycjaWykresu()
                    {
                        LP = i,
                        Wartosc = 0,
                        Etykieta = dat.ToString("MMM"),
                        Data = dat
                    });
                    dat = dat.AddMonths(1);
                }

                foreach (ERPnexo.KlasyResp.PozycjaWykresu poz in lista)
                {
                    // Only year and month are compared, so entries from another year match no slot
                    // and are skipped.
                    var doAktualizacji = wynik.FirstOrDefault(x => x.Data.Year == poz.Data.Year && x.Data.Month == poz.Data.Month);
                    if (doAktualizacji != null)
                    {
                        doAktualizacji.Wartosc += poz.Wartosc;
                        doAktualizacji.Ilosc += 1;
                    }
                }
                return wynik;
            }
            else
                throw new Exception("Nie obslugiwany rodzaj okresu");
            
        }
        public static bool IsNotEmpty(this string str)
        {
            return (!string.IsNullOrWhiteSpace(str));
        }

        public static bool ZawieraNiepoprawneZnakiPliku(string nazwaPliku)
        {
            char[] illegalChars = Path.GetInvalidFileNameChars();

            // Returns true if any character is invalid in file names on the current platform.
            if (nazwaPliku.Any(x => illegalChars.Contains(x)))
                return true;

            
            return false;
        }

        public static string UstawNazwePliku(string name, char replacement = '_')
        {
            // A null, empty or whitespace-only name gets a fixed default name.
            if (string.IsNullOrWhiteSpace(name))
            {
                return "default_filename";
            }
            // Splitting on invalid characters and dropping the empty pieces turns each run of
            // invalid characters into one replacement and removes leading and trailing ones;
            // "/a//b/" gives "a_b".
            return string.Join(replacement, name.Split(Path.GetInvalidFileNameChars(), StringSplitOptions.RemoveEmptyEntries)).Trim();
        }
    }
}
