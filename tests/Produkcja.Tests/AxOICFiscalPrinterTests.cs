using AxOICFiscalPrinterLib;
using Xunit;

namespace Produkcja.Tests
{
    public class AxOICFiscalPrinterTests
    {
        [Fact]
        public void ZdarzeniaKontrolkiDochodzaDoHostaIWracaja()
        {
            AxOICFiscalPrinter drukarka = new AxOICFiscalPrinter();
            object nadawca = null;
            drukarka.OnClick += (sender, e) => nadawca = sender;
            drukarka.OnPrintPeriodicalReportProgress += (sender, e) => e.operation = e.operation + " - przyjęto";
            AxOICFiscalPrinterEventMulticaster kontrolka = new AxOICFiscalPrinterEventMulticaster(drukarka);

            kontrolka.OnClick();
            string operacja = "Raport okresowy";
            kontrolka.OnPrintPeriodicalReportProgress(ref operacja);

            Assert.Same(drukarka, nadawca);
            Assert.Equal("Raport okresowy - przyjęto", operacja);
        }
    }
}
