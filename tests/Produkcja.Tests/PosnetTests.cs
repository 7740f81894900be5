using System.IO;
using System.Xml.Linq;
using Produkcja.Properties;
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

        [Fact]
        public void DokumentZPaneluDrukujeSieProtokolemZUstawien()
        {
            Settings.Default.Protokol = "Posnet";
            Settings.Default.Dokument = "paragony";
            Settings.Default.CzyOnline = false;
            XElement dokument = XElement.Parse(
                "<document><id>7</id><number>P/7</number>" +
                "<items><item><description>Kawa</description><tax>23</tax><brutto>12.50</brutto><quantity>2</quantity><unit>szt</unit><jm>szt</jm></item>" +
                "<item><description>Cukier</description><tax>8</tax><brutto>3.20</brutto><quantity>0.5</quantity><unit>kg</unit><jm>kg</jm></item></items>" +
                "<footer></footer><payment>gotówka</payment><term></term><buyer/>" +
                "<rates><A>23</A><B>8</B><C>5</C><D>0</D><E/><F/><G/></rates></document>");

            Assert.Equal(1, UtilsFiscal.PrintFiscalReceipt(dokument));
            string papier = File.ReadAllText(Stanowisko.PapierPosnet);
            Assert.Contains("trline\tna,Kawa\tvt,0\tpr,1250\til,2\twa,2500\tjm,szt", papier);
            Assert.Contains("trline\tna,Cukier\tvt,1\tpr,320\til,0.5\twa,160\tjm,kg", papier);
            Assert.Contains("trend\tto,2660\tfp,2660\tfe,1", papier);
        }
    }
}
