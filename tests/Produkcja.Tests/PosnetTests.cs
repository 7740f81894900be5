using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Produkcja.Properties;
using Xunit;

namespace Produkcja.Tests
{
    public class PosnetTests
    {
        private static readonly XElement Nabywca = XElement.Parse("<buyer><name>Firma Sp. z o.o.</name><nip>123,456</nip><address>ul. Prosta 1</address><zip>00-001</zip><city>Warszawa</city><country>PL</country></buyer>");

        public PosnetTests()
        {
            Stanowisko.Przygotuj();
        }

        private static int Drukuj(string typ, string platnosc = "gotówka", string stopka = "", bool online = false)
        {
            return UtilsFiscal.PrintFiscalReceiptPosnet("1", "FV/1", Stanowisko.Pozycje("Kawa;23;12.50;2;szt"), 1, stopka, typ, platnosc, "14 dni", Nabywca, Stanowisko.Stawki, online);
        }

        private static string[] Papier()
        {
            return Stanowisko.Oderwij(Stanowisko.PapierPosnet);
        }

        [Fact]
        public void ParagonDrukujeLinieISumeWGroszach()
        {
            int wynik = UtilsFiscal.PrintFiscalReceiptPosnet("1", "P/1", Stanowisko.Pozycje("Kawa;23;12.50;2;szt", "Cukier;8;3.20;0.5;kg", "Herbata;8;2.10;0.505;szt"), 3, "", "paragony", "gotówka", "", null, Stanowisko.Stawki, false);

            Assert.Equal(1, wynik);
            Assert.Equal(new[] {
                "open\tCOM1,9600,8,N,1,S",
                "trcancel",
                "trinit\tbm,1",
                "trline\tna,Kawa\tvt,0\tpr,1250\til,2\twa,2500\tjm,szt",
                "trline\tna,Cukier\tvt,1\tpr,320\til,0.5\twa,160\tjm,kg",
                "trline\tna,Herbata\tvt,1\tpr,210\til,0.505\twa,106\tjm,szt",
                "trpayment\tty,0\tre,0\twa,2766",
                "trend\tto,2766\tfp,2766\tfe,1",
                "close" }, Papier());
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

        [Fact]
        public void FakturaOnlineIOffline()
        {
            string dlugaLinia = new string('x', 45);
            Assert.Equal(1, Drukuj("faktury", "przelew", "Dziękujemy$$$" + dlugaLinia, true));
            Assert.Equal(new[] {
                "open\tCOM1,9600,8,N,1,S",
                "trcancel",
                "trfvinit\tcc,0\tln,40",
                "trfvfreedata\ttx,Dziękujemy\tsc,2",
                "trfvfreedata\ttx," + new string('x', 39) + "\tsc,2",
                "trfvbuyer\tni,123456\tsc,0\tna,Firma Sp. z o.o.\tad,ul. Prosta 1\t00-001 Warszawa",
                "trfvnumber\tnb,FV/1\tsc,0",
                "trline\tna,Kawa\tvt,0\tpr,1250\til,2\twa,2500\tjm,szt",
                "trend\tto,2500",
                "close" }, Papier());

            Assert.Equal(1, Drukuj("faktury", "przelew", "Dziękujemy", false));
            Assert.Equal(new[] {
                "open\tCOM1,9600,8,N,1,S",
                "trcancel",
                "trfvinit\tnb,FV/1\tni,123456\tna,Firma Sp. z o.o.\tul. Prosta 1\t00-001 Warszawa\tpd,14 dni\tpt,przelew\tcc,0",
                "trline\tna,Kawa\tvt,0\tpr,1250\til,2\twa,2500\tjm,szt",
                "trfvcomment\tnc,Dziękujemy",
                "trend\tto,2500",
                "close" }, Papier());
        }

        [Fact]
        public void FormyPlatnosciParagonu()
        {
            List<string> platnosci = new List<string>();
            foreach (var (platnosc, online) in new[] { ("gotówka", false), ("gotowka", false), ("Karta Visa", false), ("karta", false), ("przelew", true), ("przelew", false) })
            {
                Assert.Equal(1, Drukuj("paragony", platnosc, "", online));
                platnosci.Add(Papier().Single(l => l.StartsWith("trpayment")));
            }
            Assert.Equal(new[] {
                "trpayment\tty,0\tre,0\twa,2500",
                "trpayment\tty,0\tre,0\twa,2500",
                "trpayment\tty,2\tre,0\twa,2500",
                "trpayment\tty,2\tre,0\twa,2500",
                "trpayment\tty,8\tre,0\twa,2500",
                "trpayment\tty,6\tre,0\twa,2500" }, platnosci);
        }

        [Fact]
        public void StopkaParagonuPoZakonczeniu()
        {
            Assert.Equal(1, Drukuj("paragony", "gotówka", "Zapraszamy ponownie"));
            Assert.Equal(new[] {
                "trend\tto,2500\tfp,2500\tfe,0",
                "trftrln\tid,25\tna,Zapraszamy ponownie",
                "trftrend",
                "close" }, Papier().Skip(5));
        }

        [Fact]
        public void StatusyAnulowaniaZamykajaUrzadzenie()
        {
            Stanowisko.POS_StubSetStatus("trline", 0x430ABA);
            Assert.Equal(-3, Drukuj("paragony"));
            Assert.Equal(new[] { "trline\tna,Kawa\tvt,0\tpr,1250\til,2\twa,2500\tjm,szt", "trcancel", "close" }, Papier().Skip(3));

            Stanowisko.POS_StubSetStatus("trcancel", 0x430ABA);
            Assert.Equal(-3, Drukuj("paragony"));
            Assert.Equal(new[] { "open\tCOM1,9600,8,N,1,S", "trcancel", "trcancel", "close" }, Papier());

            Stanowisko.POS_StubSetStatus("trpayment", 0x10006);
            Assert.Equal(-4, Drukuj("paragony"));
            Assert.Equal(new[] { "trpayment\tty,0\tre,0\twa,2500", "close" }, Papier().Skip(4));
        }

        [Fact]
        public void BladPrzerywaWydrukIDajeZero()
        {
            Assert.Equal(0, Drukuj("rachunki"));
            Assert.Equal(new[] { "open\tCOM1,9600,8,N,1,S", "trcancel", "close" }, Papier());

            Stanowisko.POS_StubSetStatus("trinit", 5);
            Assert.Equal(0, Drukuj("paragony"));
            Assert.Equal(new[] { "open\tCOM1,9600,8,N,1,S", "trcancel", "trinit\tbm,1", "close" }, Papier());
        }

        [Fact]
        public void StatusZamknieciaFakturyNiePrzerywa()
        {
            Stanowisko.POS_StubSetStatus("trend", 5);
            Assert.Equal(1, Drukuj("faktury", "przelew", "", true));
            Assert.Equal(new[] { "trend\tto,2500", "close" }, Papier().Skip(6));
        }
    }
}
