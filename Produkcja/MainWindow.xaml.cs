using System;
using System.Net;
using System.Text;
using System.Windows;
using System.Windows.Threading;
using System.Xml.Linq;

namespace Produkcja
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        private readonly DispatcherTimer timer = new DispatcherTimer();

        private string Wersja { get; set; }

        public MainWindow()
        {
            Title = "Drukarka fiskalna - " + UtilsFiscal.nazwa;
            InitializeComponent();

            System.Reflection.Assembly asm = System.Reflection.Assembly.GetExecutingAssembly();
            System.Diagnostics.FileVersionInfo fvi = System.Diagnostics.FileVersionInfo.GetVersionInfo(asm.Location);
            Wersja = fvi.ProductMajorPart.ToString() + "." + fvi.ProductMinorPart.ToString().Trim();

            timer.Tick += Timer_Tick;
            UruchomOdpytywanie();
        }

        /// <summary>
        /// (Re)starts polling every Interwal seconds; an unsaved interval of 0 counts as 10, as
        /// Window2 shows it.
        /// </summary>
        private void UruchomOdpytywanie()
        {
            int interwal = Properties.Settings.Default.Interwal;
            if (interwal == 0) interwal = 10;
            timer.Stop();
            timer.Interval = TimeSpan.FromSeconds(interwal);
            timer.Start();
        }

        /// <summary>
        /// The timer stays stopped while a poll prints, so a message box shown by a print method
        /// can't start a second poll of the same documents. A failed poll is logged, and the next
        /// tick tries again.
        /// </summary>
        private void Timer_Tick(object sender, EventArgs e)
        {
            timer.Stop();
            try
            {
                lbStatus.Content = Odpytaj();
            }
            catch (Exception ex)
            {
                UtilsFiscal.LogInfo("Błąd odpytywania panelu: " + ex.Message);
                lbStatus.Content = "Błąd odpytywania panelu: " + ex.Message;
            }
            finally
            {
                timer.Start();
            }
        }

        /// <summary>
        /// Asks the panel, as Window2.Validate does, for the documents to print: the reply "101"
        /// rejects the keys, any other non-empty reply is XML whose root's children are documents,
        /// printed in order. Returns the outcome for the status label.
        /// </summary>
        private string Odpytaj()
        {
            string lvKod = Properties.Settings.Default.KodDrukarki;
            string lvKod2 = Properties.Settings.Default.KodDrukarki2;
            if (string.IsNullOrEmpty(lvKod) || string.IsNullOrEmpty(lvKod2))
            {
                return "Należy uzupełnić klucz1 i klucz2 w ustawieniach";
            }
            string url = UtilsFiscal.url + "/receipt/getitems?auth=" + lvKod + "&apikey=" + lvKod2 + "&type=receipt&ver=" + Wersja;
            string htmlCode = "";
            using (WebClient client = new WebClient())
            {
                client.Encoding = Encoding.UTF8;
                htmlCode = client.DownloadString(url).Trim();
            }
            if (htmlCode == "101")
            {
                string komunikat = "Klucze odrzucone przez panel programu";
                UtilsFiscal.LogInfo(komunikat);
                return komunikat;
            }
            int lvDokumenty = 0;
            int lvWydrukowane = 0;
            if (htmlCode != "")
            {
                foreach (XElement lvDokument in XDocument.Parse(htmlCode).Root.Elements())
                {
                    lvDokumenty++;
                    if (UtilsFiscal.PrintFiscalReceipt(lvDokument) == 1) lvWydrukowane++;
                }
            }
            return "Ostatnie odpytanie " + DateTime.Now.ToString() + ": wydrukowano " + lvWydrukowane + " z " + lvDokumenty + " dokumentów";
        }

        private void btUstawienia_Click(object sender, RoutedEventArgs e)
        {
            Window2 okno = new Window2();
            if (okno.ShowDialog() == true)
            {
                UruchomOdpytywanie();
            }
        }

        private void btPomoc_Click(object sender, RoutedEventArgs e)
        {
            new Window3().Show();
        }

        private void btDzialania_Click(object sender, RoutedEventArgs e)
        {
            new WindowDzialania().Show();
        }

        private void btRaport_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                UtilsFiscal.PrintFiscalDailyReport();
            }
            catch (Exception ex)
            {
                UtilsFiscal.LogInfo(ex.Message);
            }
        }

        private void btSzuflada_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                UtilsFiscal.OpenDrawer();
            }
            catch (Exception ex)
            {
                UtilsFiscal.LogInfo(ex.Message);
            }
        }
    }
}
