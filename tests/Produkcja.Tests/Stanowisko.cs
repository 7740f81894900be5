using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Xml.Linq;
using OICFiscalPrinterLib;
using Produkcja.Properties;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Produkcja.Tests
{
    /// <summary>
    /// The till as the program's users have it: the pl-PL culture, a printer on COM1 at 9600, and
    /// fresh paper in each printer stand-in.
    /// </summary>
    internal static class Stanowisko
    {
        [DllImport("libposcmbth.dll")]
        private static extern void POS_StubSetPaperFile(string path);

        [DllImport("libposcmbth.dll")]
        public static extern void POS_StubSetStatus(string command, uint status);

        public static readonly XElement Stawki = XElement.Parse("<rates><A>23</A><B>8</B><C>5</C><D>0</D><E/><F/><G/></rates>");

        public static string PapierPosnet { get; private set; }

        public static string PapierNovitus { get; private set; }

        public static void Przygotuj()
        {
            Thread.CurrentThread.CurrentCulture = new CultureInfo("pl-PL");
            PapierPosnet = Path.GetTempFileName();
            POS_StubSetPaperFile(PapierPosnet);
            POS_StubSetStatus(null, 0);
            PapierNovitus = Path.GetTempFileName();
            OICFiscalPrinterClass.PaperFile = PapierNovitus;
            Settings.Default.PortCOM = "COM1";
            Settings.Default.PortPredkosc = "9600";
        }

        /// <summary>What the printer printed since the last call: the paper is torn off.</summary>
        public static string[] Oderwij(string papier)
        {
            string[] linie = File.ReadAllLines(papier);
            File.Delete(papier);
            return linie;
        }

        public static XElement Pozycje(params string[] pozycje)
        {
            XElement items = new XElement("items");
            foreach (string pozycja in pozycje)
            {
                string[] p = pozycja.Split(';');
                items.Add(new XElement("item", new XElement("description", p[0]), new XElement("tax", p[1]), new XElement("brutto", p[2]), new XElement("quantity", p[3]), new XElement("unit", p[4]), new XElement("jm", p[4])));
            }
            return items;
        }
    }
}
