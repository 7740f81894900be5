using System.IO;
using System.Xml.Linq;
using Produkcja.Properties;
using Xunit;

namespace Produkcja.Tests
{
    public class NovitusTests
    {
        public NovitusTests()
        {
            Stanowisko.Przygotuj();
        }

        private static int Paragon(string stopka = "")
        {
            return UtilsFiscal.PrintFiscalReceiptNovitus("1", "P/1", Stanowisko.Pozycje("Kawa;23;12.50;2;szt", "Cukier;8;3.20;0.5;kg"), 2, stopka, "paragony", "gotówka", "", null, Stanowisko.Stawki);
        }

        [Fact]
        public void SterownikZUstawienUzywanyPrzyKazdymWydruku()
        {
            Settings.Default.PrinterDriverNovitus = "DELIO E PL 2.0";
            Assert.Equal(1, Paragon());
            Assert.Contains("Open: driver DELIO E PL 2.0, port COM1", File.ReadAllText(Stanowisko.PapierNovitus));

            File.Delete(Stanowisko.PapierNovitus);
            Settings.Default.PrinterDriverNovitus = "";
            Assert.Equal(1, Paragon());
            Assert.Contains("Open: driver HD ONLINE PL 1.0, port COM1", File.ReadAllText(Stanowisko.PapierNovitus));
        }

        [Fact]
        public void ParagonKsiegujeSumeINumerZeStopka()
        {
            Settings.Default.PrinterDriverNovitus = "HD ONLINE PL 1.0";
            Assert.Equal(1, Paragon("Zapraszamy"));
            Assert.Equal(new[] {
                "Open: driver HD ONLINE PL 1.0, port COM1",
                "AbortReceipt",
                "OpenReceipt",
                "ReceiptItem: Kawa | A | 12.50 x 2 = 25.00",
                "ReceiptItem: Cukier | B | 3.20 x 0.5 = 1.60",
                "Amount: 7 Razem: 26.60 Wartość paragonu",
                "Amount: 0 Wpłata: 26.60 Wpłata gotówkowa",
                "SystemNumber: Numer: P/1, Zapraszamy",
                "CloseReceipt",
                "Close" }, Stanowisko.Oderwij(Stanowisko.PapierNovitus));
        }

        [Fact]
        public void FakturaZamykaSieSumaLinii()
        {
            Settings.Default.PrinterDriverNovitus = "HD ONLINE PL 1.0";
            XElement nabywca = XElement.Parse("<buyer><nazwa>Firma Sp. z o.o.</nazwa><nip>123,456</nip><ulica_i_numer>ul. Prosta 1</ulica_i_numer><kod_pocztowy>00-001</kod_pocztowy><miejscowosc>Warszawa</miejscowosc><kraj_id>PL</kraj_id></buyer>");
            // 1.005 as a double lies just under 1.005: the line's value still rounds up to 1.01.
            int wynik = UtilsFiscal.PrintFiscalReceiptNovitus("1", "FV/1", Stanowisko.Pozycje("Kawa;23;12.50;2;szt", "Cukier;8;1.005;1;kilogram"), 2, "Dziękujemy", "faktury", "przelew", "14 dni", nabywca, Stanowisko.Stawki);

            Assert.Equal(1, wynik);
            Assert.Equal(new[] {
                "Open: driver HD ONLINE PL 1.0, port COM1",
                "InvoiceCancel",
                "InvoiceOpen: FV/1 | Firma Sp. z o.o. | NIP 123456 | ul. Prosta 1, 00-001 Warszawa | przelew | 14 dni",
                "InvoiceItem: Kawa | A | 12.50 x 2 szt = 25.00",
                "InvoiceItem: Cukier | B | 1.005 x 1 kil = 1.01",
                "Footer: Dziękujemy",
                "InvoiceClose: Total 26.01, Cash 0.00",
                "Close" }, Stanowisko.Oderwij(Stanowisko.PapierNovitus));
        }
    }
}
