/*
 * Help window that sends a diagnostic e-mail. Button_Click builds an HTML body from WMI
 * operating-system data, the processor name from the registry, the application version and the
 * saved protocol, printer code and COM port. It attaches today's log file when one exists and
 * sends the message over SMTP with SSL. Success and failure are both logged and shown in a message
 * box.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Management;
using System.Net.Mail;
using System.Diagnostics;
using System.Net;

namespace Produkcja
{
    /// <summary>
    /// Interaction logic for Window3.xaml
    /// </summary>
    public partial class Window3 : Window
    {
        public Window3()
        {
            Title = "Pomoc - " + UtilsFiscal.nazwa;
            InitializeComponent();
           
        }
        /// <summary>
        /// The body uses "&lt;br /&gt;" as the line break because it is sent as HTML.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            string tresc = getOperatingSystemInfo();
            tresc = tresc + getProcessorInfo();

            System.Reflection.Assembly asm = System.Reflection.Assembly.GetExecutingAssembly();
            System.Diagnostics.FileVersionInfo fvi = System.Diagnostics.FileVersionInfo.GetVersionInfo(asm.Location);
            // Same major.minor version text as the settings window.
            string appVersion = fvi.ProductMajorPart.ToString() + "." + fvi.ProductMinorPart.ToString().Trim();

            tresc = tresc + "Wersja aplikacji: " + appVersion + "<br />";
            tresc = tresc + "Protokół: " + Properties.Settings.Default.Protokol + "<br />";
            tresc = tresc + "Kod drukarki: " + Properties.Settings.Default.KodDrukarki + "<br />";
            tresc = tresc + "Port COM: " + Properties.Settings.Default.PortCOM + "<br />";


             try
            {
          
                using (MailMessage mail = new MailMessage())
                {
                    mail.From = new MailAddress("help@helpdesk.example");
                    mail.To.Add("help@helpdesk.example");
                    mail.Subject = "Mail diagnostyczny " + Properties.Settings.Default.KodDrukarki;
                    mail.IsBodyHtml = true;
                    mail.Body = tresc;

                    // The log folder is the executable's folder, or its subfolder named after
                    // UtilsFiscal.nazwa when that exists; if the check throws, it is logged and
                    // the executable's folder is kept.
                    string katalog = UtilsFiscal.GetExeDir();

                    try
                    {
                        if (System.IO.Directory.Exists(katalog + @"\" + UtilsFiscal.nazwa))
                        {
                            katalog = katalog + @"\" + UtilsFiscal.nazwa;
                        }
                    }
                    catch (Exception ex)
                    {
                        UtilsFiscal.LogInfo(ex.Message);
                    }


                    string sd = DateTime.Now.Date.ToShortDateString();
                    // The file name is today's short date in the current culture with every '/'
                    // and '\' replaced by '_', so it forms a single file name, followed by
                    // "_log.txt".
                    string plikLog = katalog + @"\" + sd.Replace("/", "_").Replace(@"\", "_") + "_log.txt";
                    tresc = tresc + "Plik log: " + plikLog + "<br />";
                    // Reassigned because Body took the earlier string at the first assignment;
                    // appending to tresc does not change it.
                    mail.Body = tresc;

                    mail.Attachments.Clear();
                    // Without a log file for today the mail is sent with no attachment.
                    if (System.IO.File.Exists(plikLog))
                    {
                        // The attachment is disposed together with the MailMessage at the end of
                        // the using block, which releases the log file.
                        Attachment attachment = new Attachment(plikLog);
                        mail.Attachments.Add(attachment);
                    }

                    // Send is synchronous, so the window waits until the message is sent or an
                    // exception reaches the outer catch.
                    using (SmtpClient smtp = new SmtpClient("smtp.helpdesk.example"))
                    {
                        smtp.Port = 25;
                        smtp.Credentials = new NetworkCredential("help@helpdesk.example", "");
                        smtp.EnableSsl = true;
                        smtp.Send(mail);
                    }

                    string komunikat = "Wiadomość diagnostyczna wysłana poprawnie.";
                    UtilsFiscal.LogDzialania(komunikat);
                    MessageBox.Show(komunikat);

                }
               
                
            }
            catch (Exception ex)
            {
                // A failed send is logged and shown to the user, as success is.
                UtilsFiscal.LogInfo("Błąd wysyłania e-maila: " + ex.Message.ToString());
                MessageBox.Show("Błąd wysyłania e-maila: " + ex.Message.ToString());
            }
        }
        /// <summary>
        /// Adds one line for each non-null property of each operating-system instance; the header
        /// is returned even when nothing is found.
        /// </summary>
        public string getOperatingSystemInfo()
        {
            string zwrot = "Dane systemu operacyjnego:<br />";
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("select * from Win32_OperatingSystem"))
            using (ManagementObjectCollection kolekcja = searcher.Get())
            foreach (ManagementObject wmi in kolekcja)
            {
                if (wmi["Caption"] != null)
                {
                    zwrot = zwrot + string.Format("System operacyjny: " + wmi["Caption"].ToString() + "<br />");
                }
                if (wmi["OSArchitecture"] != null)
                {
                    zwrot =zwrot + string.Format("OS architektura: " + wmi["OSArchitecture"].ToString() + "<br />");
                }
                if (wmi["CSDVersion"] != null)
                {
                    zwrot = zwrot + string.Format("Service Pack: " + wmi["CSDVersion"].ToString() + "<br />");
                }
                wmi.Dispose();
            }
            return zwrot;
        }
        /// <summary>
        /// Reads the name of the first processor from the local machine registry; if the key or the
        /// value is missing, only "Procesor: " is returned, with no line break.
        /// </summary>
        public string getProcessorInfo()
        {
            string zwr = "Procesor: ";
            Microsoft.Win32.RegistryKey processorKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Hardware\Description\System\CentralProcessor\0", Microsoft.Win32.RegistryKeyPermissionCheck.ReadSubTree);
            if (processorKey != null)
            {
                if (processorKey.GetValue("ProcessorNameString") != null)
                {
                    zwr = zwr + string.Format(processorKey.GetValue("ProcessorNameString").ToString() + "<br />");
                }
                processorKey.Close();
            }

            return zwr;
        }
    }
}
