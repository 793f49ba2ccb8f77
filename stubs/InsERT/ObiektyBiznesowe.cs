// Zastępstwo SDK systemu ERP: obiekty biznesowe (edycja z Zapisz) i zbiory danych jako IQueryable.
using System.Linq.Expressions;
using InsERT.Moria.Sfera;

namespace InsERT.Mox.ObiektyBiznesowe
{
    public class ZbiorDanych<T>
    {
        protected readonly List<T> lista;

        public ZbiorDanych(List<T> lista) => this.lista = lista;

        /// <summary>
        /// In this stub every call copies the in-memory list and filters it with LINQ to Objects,
        /// while the SDK's query runs against the company database.
        /// </summary>
        public IQueryable<T> Wszystkie() => lista.ToList().AsQueryable();

        public IQueryable<T> Wszystkie(Expression<Func<T, bool>> warunek) => Wszystkie().Where(warunek);
    }

    public interface IObiektBiznesowy : IDisposable
    {
        IEnumerable<string> Bledy { get; }
        bool Zapisz();
    }

    /// <summary>
    /// Obiekt edytowany na encji z bazy; Zapisz sprawdza dane, dopisuje nowy obiekt do bazy i zapisuje plik.
    /// </summary>
    public abstract class ObiektBiznesowy<T> : IObiektBiznesowy
    {
        internal readonly Baza baza;
        private readonly List<string> bledy = new();

        protected ObiektBiznesowy(Baza baza, T dane)
        {
            this.baza = baza;
            Dane = dane;
        }

        public T Dane { get; }

        public IEnumerable<string> Bledy => bledy;

        protected abstract IEnumerable<string> Sprawdz();

        protected abstract void Dopisz();

        public bool Zapisz()
        {
            bledy.Clear();
            bledy.AddRange(Sprawdz());
            if (bledy.Count > 0)
                return false;
            Dopisz();
            baza.Zapisz();
            return true;
        }

        public void Dispose() { }
    }
}

namespace InsERT.Mox.ObiektyBiznesowe.Api.UruchomioneProcesy
{
    internal static class Przestrzen { }
}

namespace InsERT.Moria.REST
{
    internal static class Przestrzen { }
}

namespace InsERT.Moria.ModelDanych.Sprzedaz
{
    internal static class Przestrzen { }
}

namespace InsERT
{
    internal static class Przestrzen { }
}
