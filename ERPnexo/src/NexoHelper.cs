using InsERT.Moria.Sfera;
using System;
using InsERT.Mox.ObiektyBiznesowe;
using System.Linq;
using InsERT.Moria.ModelDanych;
using InsERT.Mox.ObiektyBiznesowe.Api.UruchomioneProcesy;
using System.Data.Common;
using InsERT.Mox.Product;
using Dokumenty;
using InsERT.Moria.Dokumenty;
using System.Collections.Generic;
using InsERT.Moria.Asortymenty;
using InsERT.Moria.Klienci;
using InsERT.Moria.ModelOrganizacyjny;
using InsERT.Moria.REST;
using InsERT.Moria.Rozrachunki;
using InsERT.Moria.PolaWlasne2;
using System.Linq.Expressions;
using static ERPnexo.DokHelper;
using InsERT.Moria.Dokumenty.Logistyka;
using System.Data;
using ERPnexo;

namespace ERPnexo
{
    /// <summary>
    /// Shared row shape for warehouses, groups, categories and similar lists. Id 0 marks "Brak" and
    /// Id -1 marks "Dowolny", so real records are told apart from these entries by Id alone.
    /// </summary>
    public class DbRetUni
    {
        public int Id { get; set; }
        public string Symbol { get; set; }
        public string Nazwa { get; set; }

        public DbRetUni()
        {

        }

        /// <summary>
        /// Fills the "none" entry. Id 0 is the marker, and LadujKategorieDokumentow appends one
        /// such entry to its list.
        /// </summary>
        public void UzupelnijJako_Brak()
        {
            Id = 0;
            Symbol = "Brak";
            Nazwa = "Brak";
        }

        /// <summary>
        /// Fills the "any" entry. Id -1 is used so it can never clash with Id 0 for "Brak".
        /// </summary>
        public void UzupelnijJako_Dowolny()
        {
            Id = -1;
            Symbol = "Dowolny";
            Nazwa = "Dowolny";
        }
    }

    public static class Exceptions
    {
        /// <summary>
        /// Wyjątek informujący o nieuruchomionej sferze
        /// </summary>
        public static Exception BrakSfery = new Exception("Nie można wykonać operacji, ponieważ sfera nie jest uruchomiona.");
        /// <summary>
        /// Wyjątek informujący o nieznalezieniu towaru
        /// </summary>
        public static Exception BrakTowaru = new Exception("Nie znaleziono towaru o takim ID");
        /// <summary>
        /// Wyjątek informujący o magazynie
        /// </summary>
        public static Exception BrakMagazynu = new Exception("Brak asortymentu na wybranym magazynie lub nie ma magazynu o takim symbolu w nexo");
    }

    /// <summary>
    /// Klasa pomocnicza obsługująca metody podmiotów
    /// </summary>
    public class PodmiotyHelper
    {

        private NexoHelper nexoHelper;
        public delegate void PostepPrac(int idx, int suma);
        public PostepPrac OnPostepPrac;

        public IPodmioty podmiotyManager;
        private IRodzajeKontaktu rodzajeKontaktuManager;
        /// <summary>
        /// Tworzy nowy helper z obiektem NexoHelper
        /// </summary>
        /// <param name="nexoHelperCore"></param>
        public PodmiotyHelper(NexoHelper nexoHelperCore)
        {
            nexoHelper = nexoHelperCore;
            podmiotyManager = nexoHelper.Sfera.PodajObiektTypu<InsERT.Moria.Klienci.IPodmioty>();
            rodzajeKontaktuManager = nexoHelper.Sfera.PodajObiektTypu<InsERT.Moria.Klienci.IRodzajeKontaktu>();
        }

        #region PodmiotyHelper - Funkcje Pomocnicze

        /// <summary>
        /// Sprawdzenie czy nip jest poprawnie
        /// </summary>
        /// <param name="nip">Numer NIP do sprawdzenia</param>
        /// <returns>true jeżeli się zgadza, false jeżeli nie</returns>
        public bool czyNipPoprawny(string nip)
        {
            var podmiot = podmiotyManager.Dane.WyszukajWgNIP(nip);

            if (podmiot.Count() > 0)
            {
                if (podmiot.FirstOrDefault().JestMojaFirma())
                    return true;

                return false;
            }

            return false;
        }

        /// <summary>
        /// Zwraca mojej firmy formatowany w sposób polski.
        /// </summary>
        /// <returns></returns>
        public string Podmiot_PodajNIP()
        {
            var firma = podmiotyManager.ZnajdzMojaFirme();


            if (firma != null)
                return firma.Dane.NIPSformatowany;
            return "";
        }
        #endregion

        /// <summary>
        /// Metoda sprawdzająca czy podmition istnieje w systemie, jeżeli tak to go zwraca
        /// </summary>
        /// <param name="preKontrahent">Kontrahent pobrany z pliku .VCF</param>
        /// <returns>Podmiot</returns>
        public Podmiot ZnajdzKontrahenta(Orders.DaneFV preKontrahent)
        {
            Podmiot __podmiotFaktura = null;
            string __nrNip = CzyscNip(preKontrahent.NIP);
            if (!string.IsNullOrEmpty(__nrNip))
            {
                // Lookups run from cheapest to slowest. First the cleaned number is checked as a
                // plain NIP, then with "PL" removed as an EU number, and only then by scanning
                // every record's NIPUE. Only active records count at each step.
                var __znaleziono = podmiotyManager.Dane.WyszukajWgNIP(__nrNip.Trim().Replace("-", "").Replace(" ", "")).Where(x => x.Aktywny); //Sprawdzam NIP podstawowy
                if (__znaleziono.Count() == 0)
                    __znaleziono = podmiotyManager.Dane.WyszukajWgNIP(__nrNip.Trim().ToUpper().Replace("-", "").Replace(" ", "").Replace("PL", "")).Where(x => x.Aktywny); //Sprawdzam NIPUE podstawowy
                // Full scan, reached only when both indexed lookups found nothing. The NIPUE
                // comparison ignores case.
                if (__znaleziono.Count() == 0)
                    __znaleziono = podmiotyManager.Dane.Wszystkie().Where(x => (x.Aktywny && x.NIPUE.ToUpper() == __nrNip.ToUpper())); //Listowanie wszystkich i ich NIPUE. Powolne, wolę jak używając wbudowanych metod najpierw się kontrahent wyszuka
                
                // Exactly one match is returned. More than one throws, so a duplicate tax number
                // never picks a record at random. No match ends with null, which callers take as a
                // sign to create the record.
                if (__znaleziono.Count() == 1)
                    return __znaleziono.First();
                else
                if (__znaleziono.Count() > 1)
                    throw new System.SystemException("Istnieje " + __znaleziono.Count() + " podmiotów o takim samym nr NIP (" + __nrNip + ").\n");
                else
                    __podmiotFaktura = __znaleziono.FirstOrDefault();
            }
            else
            {
                // An empty NIP after cleaning throws rather than returning null. Without this, a
                // missing tax number would look like "not found" and lead to a new record.
                throw new System.SystemException("Puste pole NIP");
            }
            return __podmiotFaktura;
        }

        /// <summary>
        /// Tworzenie nowego podmiotu na podstawie danych z pliku .VCF
        /// </summary>
        /// <param name="preKontrahent">Wyciągnięty Kontrahent z pliku</param>
        /// <returns>Podmiot</returns>
        /// <exception cref="Exception"></exception>
        public Podmiot DodajPodmiot(Orders.DaneFV preKontrahent)
        {
            //Tworzenie nowego podmiotu 
            IPodmiot noweFirma = podmiotyManager.UtworzFirme();
            try
            {
                // The signature is the cleaned NIP, cut to 64 characters when longer. A 70-character
                // value keeps its first 64 characters.
                var sygnatura = CzyscNip(preKontrahent.NIP);

                noweFirma.Dane.Sygnatura.PelnaSygnatura = sygnatura.Length > 64 ? sygnatura.Substring(0, 64) : sygnatura;

                // The address is added before the data is loaded, so WczytajDaneKontrahenta writes
                // into an existing address rather than creating one.
                noweFirma.DodajAdres();

                WczytajDaneKontrahenta(preKontrahent, noweFirma.Dane);

                // On a failed save the errors are printed and the object is disposed before the throw,
                // so the editing object is released on both paths.
                if (!noweFirma.Zapisz())
                {
                    noweFirma.WypiszBledy();
                    noweFirma.Dispose();
                    throw new System.Exception("Błąd podczas dodawania podmiotu " + preKontrahent.Nazwa + " - " + Rozszerzenia.getBledy());
                }
                else
                {
                    // The Id is read before Dispose. The record is then fetched again from the data
                    // set, so callers get the saved entity and not the disposed editing object.
                    var _idPodmiotu = noweFirma.Dane.Id;
                    noweFirma.Dispose();
                    return podmiotyManager.Dane.Wszystkie().FirstOrDefault(x => x.Id == _idPodmiotu);
                }
            }
            catch (System.Exception)
            {
                // Filling the data or the save itself may throw; the editing object is released
                // then too.
                try { noweFirma.Dispose(); } catch { }
                throw;
            }
        }

        /// <summary>
        /// Aktualizacja istniejącego podmiotu danymi z pliku .VCF
        /// </summary>
        /// <param name="preKontrahent">Wyciągnięty Kontrahent z pliku</param>
        /// <param name="encjaPodmiotu">Podmiot (można pobrać go z "ZnajdzKontrahenta/DodajPodmiot")</param>
        /// <returns>Podmiot</returns>
        /// <exception cref="Exception"></exception>
        public Podmiot AktualizujPodmiot(Orders.DaneFV preKontrahent, Podmiot encjaPodmiotu)
        {
            // Znajdz gives an editable object for the passed entity. It must be disposed whatever
            // happens, which is why both the success path and the catch dispose it.
            var podmiot = podmiotyManager.Znajdz(encjaPodmiotu);
            try
            {
                WczytajDaneKontrahenta(preKontrahent, podmiot.Dane);

                if (!podmiot.Zapisz())
                {
                    podmiot.WypiszBledy();
                    podmiot.Dispose();
                    throw new Exception("Błąd podczas aktualizacji podmiotu " + preKontrahent.Nazwa + " - " + Rozszerzenia.getBledy());
                }
                else
                {
                    // As in DodajPodmiot, the Id is taken before Dispose, and the returned entity
                    // is reloaded by that Id.
                    var _id = podmiot.Dane.Id;
                    podmiot.Dispose();
                    return podmiotyManager.Dane.Wszystkie().FirstOrDefault(x => x.Id == _id);
                }
            }
            catch (System.Exception e)
            {
                try { podmiot.Dispose(); } catch { }
                throw e;
            }
        }

        /// <summary>
        /// Pomocnicza funkcja podczas zapisywania podmiotu (dodawanie i edytowanie)
        /// </summary>
        /// <param name="preKontrahent">Wyciągnięty kontrahent z pliku</param>
        /// <param name="podmiot">Utworzony lub pobrany podmiot</param>
        private void WczytajDaneKontrahenta(Orders.DaneFV preKontrahent, Podmiot podmiot)
        {
            try
            {
                // The address and its details are created when missing, so the assignments below
                // never run against a null address.
                if (podmiot.AdresPodstawowy == null)
                {
                    podmiot.AdresPodstawowy = new AdresPodmiotu();
                }

                if (podmiot.AdresPodstawowy.Szczegoly == null)
                {
                    podmiot.AdresPodstawowy.Szczegoly = new AdresSzczegoly();
                }

                // Each field is written only when the order supplies a non-blank value. Blank
                // input keeps what the record already holds, so an update never wipes existing
                // data.
                if (!string.IsNullOrWhiteSpace(preKontrahent.NIP))
                {
                    podmiot.NIP = CzyscNip(preKontrahent.NIP);
                }

                if (!string.IsNullOrWhiteSpace(preKontrahent.Nazwa))
                {
                    podmiot.NazwaSkrocona = preKontrahent.Nazwa;
                    podmiot.AdresPodstawowy.Nazwa = preKontrahent.Nazwa;
                }


                if (!string.IsNullOrWhiteSpace(preKontrahent.Ulica))
                {
                    // The whole street line goes into Ulica, and house and flat numbers are
                    // cleared. This keeps an old number from sticking to a new street.
                    podmiot.AdresPodstawowy.Szczegoly.Ulica = preKontrahent.Ulica;
                    podmiot.AdresPodstawowy.Szczegoly.NrDomu = "";
                    podmiot.AdresPodstawowy.Szczegoly.NrLokalu = "";
                }

                if (!string.IsNullOrWhiteSpace(preKontrahent.Miasto))
                {
                    podmiot.AdresPodstawowy.Szczegoly.Miejscowosc = preKontrahent.Miasto;
                }

                if (!string.IsNullOrWhiteSpace(preKontrahent.Kod))
                {
                    podmiot.AdresPodstawowy.Szczegoly.KodPocztowy = preKontrahent.Kod;
                }

                /*
                property to enablee the ability to negociate price
                */
                podmiot.MozliwoscNegocjacjiCeny = true;
                // Contact errors are swallowed on their own, so a bad e-mail or phone never stops
                // the name and address from being saved.
                try
                {
                    if (!string.IsNullOrWhiteSpace(preKontrahent.Email))
                    {
                        // niżej sprawdzamy czy podmiot ma już wpisany ten mail, jeżeli tak to go odrazu nie dodajemy,
                        // bo wcześniej były dodawane wielokrotnie
                        // ciężko też znaleźć czy kontakt nie został przez nas dodany (jeżeli podmiot był edytowany)
                        // dlatego szukamy czy taki już istnieje (jeżeli nie to dodajemy go)
                        if (podmiot.Kontakty.Where(k => k.Rodzaj.Nazwa == "e-mail" && k.Wartosc.Replace(" ", "").ToLower() == preKontrahent.Email.Replace(" ", "").ToLower()).FirstOrDefault() == null)
                        {
                            Kontakt __kontakt = new Kontakt();
                            podmiot.Kontakty.Add(__kontakt);

                            __kontakt.Rodzaj = rodzajeKontaktuManager.DaneDomyslne.Email;
                            __kontakt.Wartosc = preKontrahent.Email.Replace(" ", "");


                            // The new e-mail becomes primary only when the record has no primary
                            // e-mail yet. An existing primary contact is never replaced.
                            if (podmiot.Kontakty.Where(k => k.Rodzaj.Nazwa == "e-mail" && k.Podstawowy == true).FirstOrDefault() == null)
                            {
                                __kontakt.Podstawowy = true;
                            }
                            else
                            {
                                __kontakt.Podstawowy = false;
                            }
                        }
                    }
                }
                catch (Exception) { };
                try
                {
                    if (!string.IsNullOrWhiteSpace(preKontrahent.Telefon))
                    {
                        // niżej sprawdzamy czy podmiot ma już wpisany ten telefon, jeżeli tak to go odrazu nie dodajemy,
                        // bo wcześniej były dodawane wielokrotnie
                        // ciężko też znaleźć czy kontakt nie został przez nas dodany (jeżeli podmiot był edytowany)
                        // dlatego szukamy czy taki już istnieje (jeżeli nie to dodajemy go)
                        if (podmiot.Kontakty.Where(k => k.Rodzaj.Nazwa == "telefon" && k.Wartosc.Replace(" ", "").Replace("-", "") == preKontrahent.Telefon.Replace(" ", "").Replace("-", "")).FirstOrDefault() == null)
                        {
                            Kontakt __kontakt = new Kontakt();
                            podmiot.Kontakty.Add(__kontakt);

                            __kontakt.Rodzaj = rodzajeKontaktuManager.DaneDomyslne.Telefon;
                            __kontakt.Wartosc = preKontrahent.Telefon.Replace(" ", "").Replace("-", "");

                            // Same rule as for e-mail: the new phone is primary only if no primary
                            // phone exists.
                            if (podmiot.Kontakty.Where(k => k.Rodzaj.Nazwa == "telefon" && k.Podstawowy == true).FirstOrDefault() == null)
                            {
                                __kontakt.Podstawowy = true;
                            }
                            else
                            {
                                __kontakt.Podstawowy = false;
                            }
                        }
                    }
                }
                catch (Exception) { };
            }
            catch (Exception e)
            {
                // Any other failure is rethrown with a fixed prefix and only the inner message, so
                // the caller sees which step of the save failed.
                throw new Exception("Błąd podczas uzupełniania danych Podmiotu: " + e.Message);
            }
        }

        /// <summary>
        /// Removes surrounding whitespace, hyphens, spaces and every Latin letter. "PL
        /// 123-456-32-18" becomes "1234563218". A null argument throws when Trim is called.
        /// </summary>
        public string CzyscNip(string nip)
        {
            var litery = new System.Text.RegularExpressions.Regex("[a-zA-Z]");
            string __returnNIP = nip.Trim().Replace("-", "").Replace(" ", "");
            return litery.Replace(__returnNIP, "");
        }
    }

    /// <summary>
    /// Klasa Helper do obsługi wszystkich najważniejszych metod biblioteki inSERT nexo.
    /// </summary>
    public class NexoHelper
    {
        public PodmiotyHelper Podmioty;
        public AsortymentyHelper Asortymenty;
        public DokHelper Dokumenty;
        public Uchwyt Sfera { get; private set; }
        public Podmiot MojaFirma;
        private IZaawansowanePolaWlasne zaawansowanePoleWlasneManager;


        /// <summary>
        /// Nawiązuje połączenie z bazą sql
        /// </summary>
        /// <param name="serwer">adres sql</param>
        /// <param name="baza">nazwa bazy sql</param>
        /// <param name="autentykacja">czy ma używać autentykacji</param>
        /// <param name="user">user sql</param>
        /// <param name="pass">hasło do sql</param>
        public void UruchomSfere(string serwer, string baza, bool autentykacja = true, string user = "sa", string pass = "")
        {
            try
            {
                // Any open session is closed first, so calling this again replaces the connection
                // instead of keeping two.
                ZakonczSfere();

                DanePolaczenia polaczenia;

                if (autentykacja)
                {
                    polaczenia = DanePolaczenia.Jawne(serwer, baza, true);
                }
                else
                {
                    polaczenia = DanePolaczenia.Jawne(serwer, baza, false, user, pass);
                }


                var manager = new MenedzerPolaczen();

                // No user interface is allowed, so the connection runs without the desktop
                // application.
                manager.DostepDoUI = false;
                Sfera = manager.Polacz(polaczenia, ProductId.Subiekt);
            }
            catch (Exception e)
            {
                // A failed start leaves Sfera null, so CzySferaUruchomiona reports false after the
                // throw.
                if (Sfera != null)
                    Sfera.Dispose();
                Sfera = null;
                throw e;
            }
        }


        /// <summary>
        /// Loguje operatora nexo. Funkcja używana w przypadku korzystania z Sfery bez Subiekta
        /// </summary>
        /// <param name="login">Login operatora</param>
        /// <param name="loginPass">Hasło operatora</param>
        /// <exception cref="ArgumentException">Zwrcoa wyjątek jeżeli nie udało się poprawnie zalogować</exception>
        public void ZalogujOperatoraSfery(string login, string loginPass)
        {
            if (Sfera != null)
            {
                try
                {
                    // The password is checked before logging in, so a wrong password gives
                    // ArgumentException. A failed login with a correct password is reported as a
                    // separate error, such as a seat limit.
                    if (Sfera.SprawdzHaslo(login, loginPass))
                    {
                        if (!Sfera.ZalogujOperatora(login, loginPass))
                            throw new System.Exception("Nie udało się zalogować mimo poprawnego hasła. Być może przekroczono ilość stanowisk nexo.");
                    }
                    else
                        throw new System.ArgumentException("Nieprawidłowe hasło użytkownika.");

                    
                    // The helpers are built only after a successful login, because their
                    // constructors request objects from Sfera.
                    Asortymenty = new AsortymentyHelper(this);
                    Podmioty = new PodmiotyHelper(this);
                    Dokumenty = new DokHelper(this);
                    zaawansowanePoleWlasneManager = Sfera.PodajObiektTypu<InsERT.Moria.PolaWlasne2.IZaawansowanePolaWlasne>();
                    // First throws when the database has no own company. The catch then disposes
                    // the session, so login never succeeds without MojaFirma.
                    this.MojaFirma = Podmioty.podmiotyManager.Dane.WszystkieFirmy().Where(x=> x.Firma is MojaFirma).First();

                }
                catch (System.Exception e)
                {
                    Sfera.Dispose();
                    Sfera = null;
                    throw e;
                }

            }
            else
                throw Exceptions.BrakSfery;
        }

        public void ZakonczSfere()
        {
            if (Sfera != null)
            {
                try
                {
                    // Closing errors are ignored so that shutdown never throws; the handle is
                    // dropped either way, so CzySferaUruchomiona reports false afterwards.
                    if (Sfera != null)
                    {
                        Sfera.PodajPolaczenie().Close();
                        Sfera.Dispose();
                    }
                }
                catch
                {
                }
                Sfera = null;
            }
        }

        public bool CzySferaUruchomiona()
        {
            if (Sfera != null)
                return true;
            return false;
        }

        public string PobierzNazweDb()
        {
            return Sfera.PodajPolaczenie().Database;
        }

        /// <summary>
        /// Ładuje magazyny z programu do Listy LookupElementow
        /// </summary>
        /// <returns>Lista magazynów</returns>
        public List<DbRetUni> LadujMagazyny()
        {
            return Sfera.PodajObiektTypu<IMagazyny>().Dane.Wszystkie().OrderBy(x => x.Symbol).Select(mag => new DbRetUni
            {
                Id = mag.Id,
                Symbol = mag.Symbol,
                Nazwa = mag.Nazwa
            }).ToList();
        }

        /// <summary>
        /// Ładuje grupy asortymentów z programu do Listy DbDocelowy
        /// </summary> 
        /// <returns>Lista grup asortymentów</returns>
        public List<DbRetUni> LadujGrupyAsortymentow()
        {
            return Sfera.PodajObiektTypu<IGrupyAsortymentu>().Dane.Wszystkie().OrderBy(x => x.Nazwa).Select(x => new DbRetUni
            {
                Id = x.Id,
                Symbol = x.Nazwa,
                Nazwa = x.Nazwa
            }).ToList();
        }

        /// <summary>
        /// Ładuje grupy kontrahentów z programu do Listy DbDocelowy
        /// </summary>
        /// <returns>Lista grup kontrahentów</returns>
        public List<DbRetUni> LadujGrupyPodmiotow()
        {
            return Sfera.PodajObiektTypu<IGrupy>().Dane.Wszystkie().OrderBy(x => x.Nazwa).Select(x => new DbRetUni
            {
                Id = x.Id,
                Symbol = x.Nazwa,
                Nazwa = x.Nazwa
            }).ToList();
        }

        /// <summary>
        /// Ładuje listę kategorii dokumentów z programu do listy DbDocelowy
        /// </summary>
        /// <returns>Lista kategorii dokumentów</returns>
        public List<DbRetUni> LadujKategorieDokumentow()
        {
            var kategorie = Sfera.PodajObiektTypu<IKategorieDokumentow>().Dane.Wszystkie().OrderBy(x => x.Nazwa).Select(k => new DbRetUni
            {
                Id = k.Id,
                Symbol = k.Nazwa,
                Nazwa = k.Nazwa
            }).ToList();

            var brak = new DbRetUni();
            brak.UzupelnijJako_Brak();

            // "Brak" goes after the sort, so it is always the last entry, whatever the category
            // names are.
            kategorie.Add(brak);

            return kategorie;
        }

        /// <summary>
        /// Zwraca listy statusów zam od klienta.
        /// </summary>
        /// <returns>Lista statusów</returns>
        public List<string> MozliweStatusyZK()
        {
            List<string> lista = new List<string>();

            var statusy = Sfera.PodajObiektTypu<IStatusyDokumentow>();
            // The list always has these four default order statuses, in this order.
            lista.Add(statusy.DaneDomyslne.ZamowienieOdKlienta_BezRezerwacji.Nazwa);
            lista.Add(statusy.DaneDomyslne.ZamowienieOdKlienta_CzesciowaRezerwacjaDostawy.Nazwa);
            lista.Add(statusy.DaneDomyslne.ZamowienieOdKlienta_RezerwacjaDostawy.Nazwa);
            lista.Add(statusy.DaneDomyslne.ZamowienieOdKlienta_RezerwacjaStanu.Nazwa);
            return lista;
        }

        /// <summary>
        /// Zwraca listę z możliwymi nazwami dla liczona od.
        /// </summary>
        /// <returns>Lista tekstowa</returns>
        public List<string> DokumentLiczonyOd()
        {
            return new List<string> { "Brutto", "Netto" };
        }

        /// <summary>
        /// Ustawia magazyn który jest aktywny
        /// </summary>
        /// <param name="symbolMagazynu">Symbol magazynu</param>
        /// <returns>False jeżeli sfera nie jest uruchomiona lub nie znaleziono magazynu</returns>
        /// <exception cref="Exception">Błąd powstały podczas zmiany magazynu</exception>
        public bool UstawWybranyMagazyn(string symbolMagazynu)
        {
            if (Sfera == null)
                return false;

            try
            {
                // The symbol must match exactly. If no warehouse matches, the selection is cleared
                // and false is returned, so an earlier warehouse is never left selected.
                Magazyn? __magazyn = Sfera.PodajObiektTypu<IMagazyny>().Dane.Wszystkie().FirstOrDefault(m => m.Symbol == symbolMagazynu);

                if (__magazyn != null)
                {
                    Ustawienia.WybranyMagazyn = __magazyn;
                    return true;
                }
                else
                {
                    Ustawienia.WybranyMagazyn = null;
                    return false;
                }
            }
            catch (Exception)
            {
                // On an error the selection is also cleared before the rethrow, for the same
                // reason.
                Ustawienia.WybranyMagazyn = null;
                throw;
            }
        }

        /// <summary>
        /// Czy faktura ma pole Adv?
        /// </summary>
        /// <param name="nazwaPolaAdv">Nazwa pola adv do sprawdzenia</param>
        /// <returns>True jeżeli ma pole o takiej nazwie, false jeżeli nie</returns>
        public bool CzyFSMaPwAdv(string nazwaPolaAdv)
        {
            // Checks for the custom field on DokumentDS. Call only after ZalogujOperatoraSfery,
            // because that method sets the manager.
            return zaawansowanePoleWlasneManager.PosiadaZaawansowanePoleWlasne(typeof(DokumentDS), nazwaPolaAdv);
        }
    }
}
