using System.IO;
using Xunit;

namespace Produkcja.Tests
{
    public class PosnetTests
    {
        public PosnetTests()
        {
            Stanowisko.Przygotuj();
        }

        [Fact]
        public void ParagonDrukujeLinieISumeWGroszach()
        {
            int wynik = UtilsFiscal.PrintFiscalReceiptThermal("1", "P/1", Stanowisko.Pozycje("Kawa;23;12.50;2;szt", "Cukier;8;3.20;0.5;kg"), 2, "", "paragony", "gotówka", "", null, Stanowisko.Stawki, false);

            Assert.Equal(1, wynik);
            Assert.Equal(new[] {
                "open\tCOM1,9600,8,N,1,S",
                "trcancel",
                "trinit\tbm,1",
                "trline\tna,Kawa\tvt,0\tpr,1250\til,2\twa,2500\tjm,szt",
                "trline\tna,Cukier\tvt,1\tpr,320\til,0.5\twa,160\tjm,kg",
                "trpayment\tty,0\tre,0\twa,2660",
                "trend\tto,2660\tfp,2660\tfe,1",
                "close" }, File.ReadAllLines(Stanowisko.PapierPosnet));
        }
    }
}
