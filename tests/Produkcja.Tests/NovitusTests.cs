using System.IO;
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
    }
}
