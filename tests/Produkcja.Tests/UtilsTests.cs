using System;
using System.Configuration;
using System.IO;
using System.Text;
using System.Xml.Linq;
using Produkcja.Properties;
using Xunit;

namespace Produkcja.Tests
{
    public class UtilsTests
    {
        public UtilsTests()
        {
            Stanowisko.Przygotuj();
        }

        [Fact]
        public void GetPtuDajeSlotStawki()
        {
            XElement stawki = XElement.Parse("<rates><A>23</A><B>8</B><C>5|7</C><D>0</D><E/><F/><G/></rates>");
            Assert.Equal("B", UtilsFiscal.GetPtu(8m, 0, stawki));
            Assert.Equal("1", UtilsFiscal.GetPtu(8m, 1, stawki));
            Assert.Equal("C", UtilsFiscal.GetPtu(7m, 0, stawki));
            Assert.Equal("2", UtilsFiscal.GetPtu(5m, 1, stawki));
            Assert.Equal("", UtilsFiscal.GetPtu(12m, 0, stawki));
        }

        [Fact]
        public void LogiPiszaKazdySwojPlikDnia()
        {
            string katalog = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), UtilsFiscal.nazwa);
            string dzien = DateTime.Now.ToShortDateString().Replace("/", "_").Replace(@"\", "_");
            string znak = Guid.NewGuid().ToString();

            UtilsFiscal.LogInfo("info " + znak);
            UtilsFiscal.LogDzialania("dzialanie " + znak);

            string log = File.ReadAllText(Path.Combine(katalog, dzien + "_log.txt"));
            string dzialania = File.ReadAllText(Path.Combine(katalog, dzien + "_dzialania.txt"));
            Assert.Contains("info " + znak, log);
            Assert.DoesNotContain("dzialanie " + znak, log);
            Assert.Contains("dzialanie " + znak, dzialania);
            Assert.DoesNotContain("info " + znak, dzialania);

            // When the folder can't be made, the line goes to the ApplicationData folder itself.
            string nazwa = UtilsFiscal.nazwa;
            UtilsFiscal.nazwa = "plik " + znak;
            string plik = Path.Combine(Path.GetDirectoryName(katalog), UtilsFiscal.nazwa);
            File.WriteAllText(plik, "");
            try
            {
                UtilsFiscal.LogInfo("bez katalogu " + znak);
            }
            finally
            {
                UtilsFiscal.nazwa = nazwa;
                File.Delete(plik);
            }
            string logObok = Path.Combine(Path.GetDirectoryName(katalog), dzien + "_log.txt");
            Assert.Contains("bez katalogu " + znak, File.ReadAllText(logObok));
            File.Delete(logObok);
        }

        [Fact]
        public void StworzPlikConfigPiszeUstawieniaKlasySettings()
        {
            string plik = Path.GetTempFileName();
            UtilsFile.StworzPlikConfig(plik);

            Configuration config = ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap { ExeConfigFilename = plik }, ConfigurationUserLevel.None);
            ClientSettingsSection sekcja = (ClientSettingsSection)config.GetSection("userSettings/Produkcja.Properties.Settings");
            Assert.Equal("True", sekcja.Settings.Get("UpgradeRequired").Value.ValueXml.InnerText);
            Assert.Equal("0", sekcja.Settings.Get("Limit").Value.ValueXml.InnerText);
            Assert.Equal("False", sekcja.Settings.Get("CzyOnline").Value.ValueXml.InnerText);
            foreach (SettingElement ustawienie in sekcja.Settings)
            {
                Assert.NotNull(Settings.Default.Properties[ustawienie.Name]);
            }
        }

        [Fact]
        public void AddOrUpdateAppSettingsDodajeIZmienia()
        {
            string klucz = "Klucz" + Guid.NewGuid().ToString("N");
            Assert.True(UtilsFile.AddOrUpdateAppSettings(klucz, "1"));
            Assert.Equal("1", Zapisane(klucz));
            Assert.True(UtilsFile.AddOrUpdateAppSettings(klucz, "2"));
            Assert.Equal("2", Zapisane(klucz));
        }

        private static string Zapisane(string klucz)
        {
            return ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).AppSettings.Settings[klucz].Value;
        }

        [Fact]
        public void SprawdzKonfiguracjeNieUsuwaCzytelnychUstawien()
        {
            Assert.False(UtilsFile.SprawdzKonfiguracje());
        }

        [Fact]
        public void GetFileEncodingRozpoznajeBom()
        {
            string plik = Path.GetTempFileName();
            File.WriteAllBytes(plik, new byte[] { 0xef, 0xbb, 0xbf, 0x41, 0x42 });
            Assert.Equal(Encoding.UTF8, UtilsFile.GetFileEncoding(plik));
            File.WriteAllBytes(plik, new byte[] { 0xfe, 0xff, 0x00, 0x41, 0x00 });
            Assert.Equal(Encoding.BigEndianUnicode, UtilsFile.GetFileEncoding(plik));
            File.WriteAllBytes(plik, Encoding.ASCII.GetBytes("ABCDE"));
            // A file that another reader holds open, letting no one write, is still read.
            using (new FileStream(plik, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                Assert.Equal(Encoding.Default, UtilsFile.GetFileEncoding(plik));
            }
        }
    }
}
