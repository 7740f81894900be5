/*
 * Settings dialog for a serial-port fiscal printer. The constructor fills the combo boxes with
 * fixed serial options, the detected COM ports and defaults. LoadControlProperties, called from
 * Window2_Load, then writes saved settings over those defaults. Button_Click runs Validate, which
 * checks the required fields, asks the panel server whether the two keys are accepted and checks
 * the polling interval. Values are written to Properties.Settings and saved only when Validate
 * returns an empty string. btPolacz_Click checks whether the printer is ready and lists
 * serial-port details from WMI, and the protocol selection shows or hides the Novitus model
 * picker.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Diagnostics;
using System.IO.Ports;
using System.Net;
using System.Xml;
using System.Management;
using System.Configuration;


namespace Produkcja
{
    /// <summary>
    /// Interaction logic for Window2.xaml
    /// </summary>
    public partial class Window2 : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Backing field for NodeCategory; it is read and written only through that property.
        /// </summary>
        private string _NodeCategory;

        /// <summary>
        /// Holds "major.minor" from the constructor; Validate sends it as the ver parameter of the
        /// key check.
        /// </summary>
        private string Wersja { get; set; }
        /// <summary>
        /// Builds the option lists and their defaults before any saved settings exist in the
        /// controls; LoadControlProperties later replaces the selected values.
        /// </summary>
        public Window2()
        {
            Title = "Integracja urządzenia fiskalnego - " + UtilsFiscal.nazwa;
            InitializeComponent();
            InitializePortSetting();

            System.Reflection.Assembly asm = System.Reflection.Assembly.GetExecutingAssembly();
            System.Diagnostics.FileVersionInfo fvi = System.Diagnostics.FileVersionInfo.GetVersionInfo(asm.Location);
            // Only the major and minor product version parts are used, joined by a dot, so major 3
            // and minor 7 give "3.7".
            Wersja = fvi.ProductMajorPart.ToString() + "." + fvi.ProductMinorPart.ToString().Trim();

            label2.Content =  UtilsFiscal.nazwa + " wersja " + this.Wersja;
            
        }

        private void InitializePortSetting()
        {
            try
            {

                // The port list is filled only here, from the names the system reports when the
                // window is created.
                string[] portNames = SerialPort.GetPortNames();
                cbPort.Items.Clear();
                foreach (var p in portNames)
                {
                    cbPort.Items.Add(p);
                }
                // With no detected port the connect button is disabled and the status box reports
                // no device; otherwise the first detected port is preselected.
                if (!(cbPort.Items.Count > 0))
                {
                    btPolacz.IsEnabled = false;
                    tbN.Text = "Brak podłączonego urządzenia";
                }
                else
                {
                    cbPort.Text = cbPort.Items[0].ToString();
                }

            }
            catch (Exception ex)
            {
                // A failure while listing ports is only logged, and the fixed lists below are
                // still filled.
                UtilsFiscal.LogInfo(ex.Message);
            }
            //predkosc
            cbPredkosc.Items.Clear();
            cbPredkosc.Items.Add("1200");
            cbPredkosc.Items.Add("2400");
            cbPredkosc.Items.Add("4800");
            cbPredkosc.Items.Add("9600");
            cbPredkosc.Items.Add("19200");
            cbPredkosc.Items.Add("38400");
            cbPredkosc.Items.Add("57600");
            cbPredkosc.Items.Add("115200");
            cbPredkosc.Text = "9600";

            //protokol
            cbProtokol.Items.Clear();
            cbProtokol.Items.Add("Thermal");
            cbProtokol.Items.Add("Posnet");
            cbProtokol.Items.Add("Novitus");
            cbProtokol.Text = "Posnet";

            cbDokument.Items.Clear();
            cbDokument.Items.Add("paragony");
            cbDokument.Items.Add("faktury");
            cbDokument.Text = "paragony";

            //bity danych
            cbBity.Items.Clear();
            cbBity.Items.Add("7");
            cbBity.Items.Add("8");
            cbBity.Text = "8";

            //bity stopu
            cbBityStopu.Items.Clear();
            cbBityStopu.Items.Add("Brak");
            cbBityStopu.Items.Add("1");
            cbBityStopu.Items.Add("1.5");
            cbBityStopu.Items.Add("2");
            cbBityStopu.Text = "1";

            //parzystosc
            cbParzystosc.Items.Clear();
            cbParzystosc.Items.Add("Brak");
            cbParzystosc.Items.Add("Parzysta");
            cbParzystosc.Items.Add("Nieparzysta");
            cbParzystosc.Items.Add("Znak");
            cbParzystosc.Items.Add("Przestrzeń");
            // Parity defaults to "Parzysta" here, while LoadControlProperties falls back to "Brak"
            // when the saved parity is empty, so a saved empty value ends as "Brak".
            cbParzystosc.Text = "Parzysta";

            cbKontrola.Items.Clear();
            cbKontrola.Items.Add("Brak");
            cbKontrola.Items.Add("XOnXOff");
            cbKontrola.Items.Add("RequestToSend");
            cbKontrola.Items.Add("RequestToSendXonXOff");
            // Flow control likewise defaults to "XOnXOff" here but falls back to "Brak" in
            // LoadControlProperties.
            cbKontrola.Text = "XOnXOff";

            // No model is selected here; one is set only when Novitus becomes the protocol, either
            // by selection or by loading saved settings.
            cbNovitus.Items.Clear();
            cbNovitus.Items.Add("WIKING PL 1.0");
            cbNovitus.Items.Add("WIKING PL 2.0");
            cbNovitus.Items.Add("WIKING PL 3.0");
            cbNovitus.Items.Add("VENTO PL 1.0");
            cbNovitus.Items.Add("VENTO PL 2.0");
            cbNovitus.Items.Add("QUARTO PL 1.0");
            cbNovitus.Items.Add("DELIO E PL 1.0");
            cbNovitus.Items.Add("DELIO E PL 2.0");
            cbNovitus.Items.Add("HD E PL 1.0");
            cbNovitus.Items.Add("HD E PL 2.0");
            cbNovitus.Items.Add("HD ONLINE PL 1.0");

        }

        /// <summary>
        /// Saves only when Validate returns an empty string; otherwise every collected problem is
        /// shown in one error box and the dialog stays open for correction.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            string s = Validate();
            if (s.Equals(""))
            {
               
                Properties.Settings.Default.PortCOM = cbPort.Text;
                Properties.Settings.Default.PortPredkosc = cbPredkosc.Text;
                Properties.Settings.Default.KodDrukarki = tbKod.Text;
                Properties.Settings.Default.KodDrukarki2 = tbKod2.Text;
                Properties.Settings.Default.Protokol = cbProtokol.Text;
                Properties.Settings.Default.Dokument = cbDokument.Text;
                int interwal;
                // Validate has already required a whole number from 10 to 300, so this parse
                // succeeds whenever this branch runs.
                if (Int32.TryParse(tbInterwal.Text, out interwal))
                {
                    Properties.Settings.Default.Interwal = interwal;
                }

                Properties.Settings.Default.Bity = cbBity.Text;
                Properties.Settings.Default.BityStopu = cbBityStopu.Text;
                Properties.Settings.Default.Parzystosc = cbParzystosc.Text;
                Properties.Settings.Default.Kontrola = cbKontrola.Text;

                Properties.Settings.Default.CzyOnline = chOnline.IsChecked.Value;

                // The model is stored only under the Novitus protocol; with another protocol the
                // earlier stored model is left as it was.
                if (cbProtokol.Text == "Novitus") Properties.Settings.Default.PrinterDriverNovitus = cbNovitus.Text.Trim();

                long limit;
                // A limit that is not a whole number is skipped without a message, and the
                // previously stored limit stays.
                if (long.TryParse(tbLimit.Text, out limit))
                {
                    Properties.Settings.Default.Limit = limit;
                }

                // Persists the settings; without Save the assigned values would last only for the
                // current run.
                Properties.Settings.Default.Save();

                // DialogResult true tells the code that opened the dialog that settings were
                // saved.
                this.DialogResult = true;
                this.Close();

            }
            else
            {
                System.Windows.MessageBox.Show(s, "Błąd", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Writes con into the application's config file: in the connectionStrings element it sets
        /// the second attribute of that element's first child, saves the file and refreshes the
        /// section so ConfigurationManager reads the new value. Without a connectionStrings element
        /// the file is saved unchanged. Any exception is logged, and if it occurs before Save the
        /// file is not written.
        /// </summary>
        public void updateConfigFile(string con)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                //find the file
                doc.Load(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile);
                foreach (XmlElement xElement in doc.DocumentElement)
                {
                    //get the connectionStrings
                    if (xElement.Name.Equals("connectionStrings"))
                    {

                        // Attributes[1] is the second attribute by position, so for a child
                        // written with name first and connectionString second, the connection
                        // string value is replaced.
                        xElement.FirstChild.Attributes[1].Value = con;
                        break;
                    }
                }
                //save it
                doc.Save(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile);
                //refresh so its applied
                ConfigurationManager.RefreshSection("connectionStrings");
            }
            catch (Exception ex)
            {
                UtilsFiscal.LogInfo(ex.Message);

            }
        }
        /// <summary>
        /// Collects one message per problem, each ending in a newline, in the order port, protocol,
        /// keys, interval; an empty result means the form is valid.
        /// </summary>
        private string Validate()
        {
            string s = "";
           
            if (string.IsNullOrEmpty(cbPort.Text))
            {
                s = s + "Należy wybrać port COM, np. COM2\n";
            }
            if (string.IsNullOrEmpty(cbProtokol.Text))
            {
                s = s +  "Należy wybrać protokół komunikacji\n";
            }
            // The server check runs only when both keys are filled; a missing key yields one
            // message and no request.
            if ((string.IsNullOrEmpty(tbKod.Text)) || (string.IsNullOrEmpty(tbKod2.Text)))
            {
                s = s + "Należy uzupełnić klucz1 i klucz2 dostępny w panelu programu\n";
            }
            else
            {
                // Both keys and the app version go into the query string as typed, with no URL
                // encoding; when the panel can't be reached the keys are not checked, so the form
                // is not saved.
                string url = UtilsFiscal.url + "/receipt/getitems?auth=" + tbKod.Text + "&apikey=" + tbKod2.Text + "&type=receipt&ver=" + Wersja;
                string htmlCode = "";
                try
                {
                    using (WebClient client = new WebClient())
                    {
                        // If the request throws, htmlCode stays empty and only the connection
                        // error is added.
                        htmlCode = client.DownloadString(url);
                        htmlCode = htmlCode.Trim();
                    }
                }
                catch (Exception ex)
                {
                    UtilsFiscal.LogInfo(ex.Message);
                    s = s + "Nie można sprawdzić kodu drukarki w panelu programu: " + ex.Message + "\n";
                }
                // Only the trimmed reply "101" counts as a rejected code; any other reply,
                // including an empty one, passes this check.
                if (htmlCode == "101")
                {
                    s = s + "Kod drukarki jest niepoprawny, proszę podać prawidłowy kod drukarki dostępny w panelu programu.\n";
                }
            }
            bool interwalOk = true;

            int interwal;
            bool isNum = Int32.TryParse(tbInterwal.Text, out interwal);
            if (!isNum)
            {
                interwalOk = false;
                
            }
            else
            {
                // The range is inclusive: 10 and 300 pass, 9 and 301 fail, and text such as "1m"
                // fails at the parse.
                if (interwal < 10 || interwal > 300)
                {
                    interwalOk = false;
                }
            }

            if (!interwalOk)
            {
                s = s + "Interwał odpytywania jest niepoprawny, należy podać liczbę (od 10 sekund do 300 sekund (5 minut)).\n";
            }
            return s;

        }
        private void Window2_Load(object sender, EventArgs e)
        {
            LoadControlProperties();
        }
        
      
        public string NodeCategory
        {
            get { return _NodeCategory; }
            set { _NodeCategory = value; OnPropertyChanged("NodeCategory"); }
        }
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises the event only when there are subscribers; NodeCategory calls this on every set,
        /// even when the value is unchanged.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Applies stored settings over the constructor's defaults; each field whose stored text is
        /// empty gets a fixed fallback.
        /// </summary>
        private void LoadControlProperties()
        {
            cbPort.Text = Properties.Settings.Default.PortCOM;
            // An empty stored port falls back to the first detected port, or disables connecting
            // when none was found.
            if (string.IsNullOrEmpty(cbPort.Text))
            {
                
                if (cbPort.Items.Count > 0)
                {
                    cbPort.Text = cbPort.Items[0].ToString();
                }
                else
                {
                    btPolacz.IsEnabled = false;
                    tbN.Text = "Brak podłączonego urządzenia";
                }
            }

            cbPredkosc.Text = Properties.Settings.Default.PortPredkosc;
            if (string.IsNullOrEmpty(cbPredkosc.Text))
            {
                cbPredkosc.Text = "9600";
            }

            tbKod.Text = Properties.Settings.Default.KodDrukarki;
            tbKod2.Text = Properties.Settings.Default.KodDrukarki2;

            cbProtokol.Text = Properties.Settings.Default.Protokol;
            if (string.IsNullOrEmpty(cbProtokol.Text))
            {
                cbProtokol.Text = "Posnet";
            }
            cbDokument.Text= Properties.Settings.Default.Dokument;
            if (string.IsNullOrEmpty(cbDokument.Text))
            {
                cbDokument.Text = "paragony";
            }
            cbBity.Text = Properties.Settings.Default.Bity;
            if (string.IsNullOrEmpty(cbBity.Text))
            {
                cbBity.Text = "8";
            }
            cbBityStopu.Text = Properties.Settings.Default.BityStopu;
            if (string.IsNullOrEmpty(cbBityStopu.Text))
            {
                cbBityStopu.Text = "1";
            }
            cbParzystosc.Text = Properties.Settings.Default.Parzystosc;
            if (string.IsNullOrEmpty(cbParzystosc.Text))
            {
                cbParzystosc.Text = "Brak";
            }
            cbKontrola.Text = Properties.Settings.Default.Kontrola;
            if (string.IsNullOrEmpty(cbKontrola.Text))
            {
                cbKontrola.Text = "Brak";
            }

            // Limit is numeric, so its text is never empty; a stored 0 is shown as "5000".
            tbLimit.Text = Properties.Settings.Default.Limit.ToString();
            if ((string.IsNullOrEmpty(tbLimit.Text)) || tbLimit.Text.Trim()=="0")
            {
                tbLimit.Text = "5000";
            }

            // A stored interval of 0 becomes "10", the lowest value Validate accepts.
            tbInterwal.Text = Properties.Settings.Default.Interwal.ToString();
            if ((string.IsNullOrEmpty(tbInterwal.Text) || tbInterwal.Text.Trim() == "0"))
            {
                tbInterwal.Text = "10";
            }
           
            
            // Runs after the protocol is set, so a stored model replaces the "HD ONLINE PL 1.0"
            // that CbProtokol_SelectionChanged writes when the selection changes to Novitus; an
            // empty stored model falls back to that same value.
            if (cbProtokol.Text == "Novitus")
            {
                cbNovitus.Text = Properties.Settings.Default.PrinterDriverNovitus;
                if (string.IsNullOrEmpty(cbNovitus.Text))
                {
                    cbNovitus.Text = "HD ONLINE PL 1.0";
                }
            }

            chOnline.IsChecked = Properties.Settings.Default.CzyOnline;

        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
          
        }

        /// <summary>
        /// Queries WMI only when UtilsFiscal.GetFiscalIsReady accepts the selected port. Each
        /// serial port overwrites tbN and tbM, so with several ports the last one returned stays
        /// visible.
        /// </summary>
        private void btPolacz_Click(object sender, RoutedEventArgs e)
        {
           
            if (!UtilsFiscal.GetFiscalIsReady(cbPort.Text))
            {
                return;
            }
            try{
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("Select * from Win32_SerialPort"))
                using (ManagementObjectCollection searcherCollection = searcher.Get())
                {
                    if (searcherCollection.Count > 0)
                    {
                        foreach(ManagementObject k in searcherCollection)
                        {
                            tbN.Text = k["Name"].ToString(); 
                            tbM.Text = k["Caption"].ToString();
                            k.Dispose();
                        }
                    }
                    else
                    {
                        tbN.Text =  "Brak podłączonego urządzenia";
                    }              
                }

                
            }
            catch(Exception ex)
            {
                // WMI errors are only logged; the text boxes keep whatever was last written to
                // them.
                UtilsFiscal.LogInfo(ex.Message);
            }

        }

        /// <summary>
        /// The Novitus label and picker are visible only while Novitus is selected, and choosing it
        /// resets the model to "HD ONLINE PL 1.0". With no selection the visibility is left
        /// unchanged.
        /// </summary>
        private void CbProtokol_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cbProtokol.SelectedItem != null)
            {
                if (cbProtokol.SelectedItem.ToString() != "Novitus")
                {
                    lbNovitus.Visibility = Visibility.Hidden;
                    cbNovitus.Visibility = Visibility.Hidden;
                    
                }
                else
                {
                    lbNovitus.Visibility = Visibility.Visible;
                    cbNovitus.Visibility = Visibility.Visible;
                    cbNovitus.Text = "HD ONLINE PL 1.0";
                }
            }
        }
    }
}
