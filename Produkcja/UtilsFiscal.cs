/*
 * Prints fiscal receipts and invoices, daily reports and drawer openings on a fiscal printer,
 * picking one of three driver paths from the Protokol setting: the Posnet native library, the
 * THERMAL ActiveX control or the Novitus COM object. PrintFiscalReceipt takes one document
 * element, pulls out its number, items, footer, payment, term, buyer and rate table, and hands
 * them to the matching print method. That method opens the printer on the PortCOM setting, sends a
 * document header, one line per item element and a closing total, then releases the printer. Every
 * Posnet command goes through RequestFiscal, which closes and destroys the device handles itself
 * on two status codes, so each Posnet caller stops using its handles after a negative result.
 * GetPtu and Stawka map each item's tax value to a rate slot of the document's rate table, and
 * LogInfo and LogDzialania append timestamped lines to per-day files under the user's
 * ApplicationData folder.
 */
using Produkcja.Properties;
using OICFiscalPrinterLib;
using System;
using System.Windows;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.IO;
using System.Linq;
using AxTHERMALLIBLib;
using System.Xml.Linq;
using System.IO.Ports;
using System.Text;
using System.Globalization;
using System.Management;

namespace Produkcja
{
    public static class UtilsFiscal
    {
        /// <summary>
        /// Names the subfolder of the ApplicationData folder that holds the log and activity files,
        /// built the same way by LogInfo, LogDzialania and GetPlikDzialania; changing it moves
        /// where new logs are written.
        /// </summary>
        public static string nazwa = "Bramevex Cloud Print";
        public static string url = "https://panel.bramevex.example/def";

        /// <summary>
        /// All three Posnet routines pass the RS232 value to POS_CreateDeviceHandle and then
        /// describe the connection with the COM settings string.
        /// </summary>
        private const int POSNET_INTERFACE_RS232 = 1;
        private const int POSNET_INTERFACE_USB = 2;
        /// <summary>
        /// The routines set the debug level to this value minus one, 0xFFFFFFFE.
        /// </summary>
        private const uint POSNET_DEBUG_ALL = 0xFFFFFFFF;
        /// <summary>
        /// Parameter code under which POS_SetDeviceParam receives the serial settings string built
        /// from PortCOM and PortPredkosc.
        /// </summary>
        private const uint POSNET_DEV_PARAM_COMSETTINGS = 131073;
        /// <summary>
        /// RequestFiscal posts every request in this mode and compares each request status against
        /// POSNET_STATUS_OK; any other status is either one of its two special codes or an error.
        /// </summary>
        private const int POSNET_REQMODE_SPOOL = 0;
        private const uint POSNET_STATUS_OK = 0;

        /// <summary>
        /// Bindings into libposcmbth.dll. A device handle from POS_CreateDeviceHandle is configured
        /// and then opened into a local handle by POS_OpenDevice. Each command is a request created
        /// on the local handle, posted, awaited and destroyed, and the two handles are released by
        /// POS_CloseDevice and POS_DestroyDeviceHandle in that order.
        /// </summary>
        [DllImport("libposcmbth.dll", EntryPoint = "POS_CreateDeviceHandle")]
        public static extern IntPtr POS_CreateDeviceHandle(int deviceType);

        [DllImport("libposcmbth.dll", EntryPoint = "POS_SetDebugFileName")]
        public static extern void POS_SetDebugFileName(IntPtr hGlobalDevice, [MarshalAs(UnmanagedType.LPTStr)] string desktopName);

        [DllImport("libposcmbth.dll", EntryPoint = "POS_SetDebugLevel")]
        public static extern void POS_SetDebugLevel(IntPtr hGlobalDevice, uint debugLevel);

        [DllImport("libposcmbth.dll", EntryPoint = "POS_SetDeviceParam")]
        public static extern uint POS_SetDeviceParam(IntPtr hDevice, uint paramCode, [MarshalAs(UnmanagedType.LPStr)] string paramValue);

        [DllImport("libposcmbth.dll", EntryPoint = "POS_OpenDevice")]
        public static extern IntPtr POS_OpenDevice(IntPtr hGlobalDevice);

        [DllImport("libposcmbth.dll", EntryPoint = "POS_CloseDevice")]
        public static extern uint POS_CloseDevice(IntPtr hLocalDevice);

        [DllImport("libposcmbth.dll", EntryPoint = "POS_DestroyDeviceHandle")]
        public static extern uint POS_DestroyDeviceHandle(IntPtr hGlobalDevice);

        /// <summary>
        /// RequestFiscal uses this form when a command has no parameters and POS_CreateRequestEx
        /// when it has, passing them as newline-separated name,value pairs such as
        /// "nb,&lt;number&gt;\nsc,0".
        /// </summary>
        [DllImport("libposcmbth.dll", EntryPoint = "POS_CreateRequest")]
        public static extern IntPtr POS_CreateRequest(IntPtr hLocalDevice, [MarshalAs(UnmanagedType.LPStr)] string command);

        [DllImport("libposcmbth.dll", EntryPoint = "POS_CreateRequestEx")]
        public static extern IntPtr POS_CreateRequestEx(IntPtr hLocalDevice, [MarshalAs(UnmanagedType.LPStr)] string command, [MarshalAs(UnmanagedType.LPStr)] string parameters);

        /// <summary>
        /// Adds one name and value to an existing request; RequestFiscal pushes the buyer name and
        /// address this way on online invoices, and the address value holds a newline.
        /// </summary>
        [DllImport("libposcmbth.dll", EntryPoint = "POS_PushRequestParam")]
        public static extern uint POS_PushRequestParam(IntPtr hRequest, [MarshalAs(UnmanagedType.LPStr)] string param_name, [MarshalAs(UnmanagedType.LPStr)] string param_value);

        [DllImport("libposcmbth.dll", EntryPoint = "POS_PostRequest")]
        public static extern uint POS_PostRequest(IntPtr hRequest, byte mode);

        /// <summary>
        /// RequestFiscal waits with 2000 and CancelTran with 5000; the outcome is then read with
        /// POS_GetRequestStatus.
        /// </summary>
        [DllImport("libposcmbth.dll", EntryPoint = "POS_WaitForRequestCompleted")]
        public static extern uint POS_WaitForRequestCompleted(IntPtr hRequest, uint timeout);

        [DllImport("libposcmbth.dll", EntryPoint = "POS_GetRequestStatus")]
        public static extern uint POS_GetRequestStatus(IntPtr hRequest);

        [DllImport("libposcmbth.dll", EntryPoint = "POS_DestroyRequest")]
        public static extern uint POS_DestroyRequest(IntPtr hRequest);

        [DllImport("libposcmbth.dll", EntryPoint = "POS_GetError")]
        public static extern uint POS_GetError(IntPtr hLocalDevice);

        /// <summary>
        /// Callers read the returned pointer as an ANSI string and log it, asking for Polish text
        /// with "pl".
        /// </summary>
        [DllImport("libposcmbth.dll", EntryPoint = "POS_GetErrorString", CharSet = CharSet.Auto)]
        public static extern IntPtr POS_GetErrorString(uint code, [MarshalAs(UnmanagedType.LPStr)] string lang);

        /// <summary>
        /// When set, GetFiscalIsReady reports ready without looking at settings or ports; the print
        /// routines do not read it.
        /// </summary>
        public static bool trybDebug = false;

        /// <summary>
        /// Checks only the configuration, not the printer itself: the speed setting must parse to a
        /// positive number, the port must be non-blank and the port name must appear among the
        /// serial ports Windows lists. Each failure shows its own message box and returns false.
        /// </summary>
        public static bool GetFiscalIsReady(string pmPort = null)
        { 
            bool lvResult = true;
            if (trybDebug) { return lvResult; }
            string lvPort = string.Empty;
            // A given pmPort replaces only the port; the speed still comes from PortPredkosc, and
            // the print routines later open PortCOM, not pmPort.
            if (string.IsNullOrEmpty(pmPort)) { lvPort = Settings.Default.PortCOM; } else { lvPort = pmPort;};
            int lvSpeed = -1;
            // A setting that fails to parse leaves lvSpeed at 0, which fails the positive check
            // below just like a missing setting.
            int.TryParse(Settings.Default.PortPredkosc, out lvSpeed);
            if (lvSpeed > 0 && !lvPort.Trim().Equals(""))
            {
                string[] ports = SerialPort.GetPortNames();
                string lvPortFind = "";
                // The match is an exact, case-sensitive comparison, so "com3" does not find
                // "COM3". Only the name list is checked; nothing is sent to the printer.
                foreach (string lvPortSP in ports)
                {
                    if (lvPortSP.Equals(lvPort))
                    {
                        lvPortFind = lvPort;
                        break;
                    }
                }
                if (lvPortFind.Equals(""))
                {
                    MessageBox.Show("Błąd parametrów drukarki fiskalnej. Podany port COM jest nieprawidłowy lub drukarka jest wyłączona");
                    lvResult = false;
                }
            }
            else
            {
                MessageBox.Show("Brak parametrów drukarki fiskalnej. Wydruk nie może zostać wykonany.");
                lvResult = false;
            }
            return lvResult;
        }

        static void THLSendBel()
        {
        }

        /// <summary>
        /// Prints a receipt ("paragony") or an invoice ("faktury") through the Posnet library. Any
        /// other document type throws and returns 0, after closing the device. Returns 1 on
        /// success, 0 after an exception, and -3 or -4 after the device was reset on a cancel
        /// status at any step. lvNabywca is read only for invoices and must contain name, nip,
        /// address, zip, city and country; a missing element throws.
        /// </summary>
        public static int PrintFiscalReceiptPosnet(string lvId, string lvNumber, XElement lvRP, int lvCount, string lvDaneStopka, string lvTypDokument, string lvFormaPlatnosci, string lvTerminPlatnosci, XElement lvNabywca, XElement lvRecStawki,bool czyOnline)
        {
            // -1 is never returned: every path below either returns a negative RequestFiscal
            // result, sets 1 on success, or sets 0 in the catch.
            int lvResult = -1;
            IntPtr hDevice = IntPtr.Zero;
            IntPtr hLocalDevice = IntPtr.Zero;
            uint lvStatus = 0;
            LogDzialania("Wydruk dokumentu " + lvTypDokument + " " + lvNumber);
            try
            {
                string lvPort = Settings.Default.PortCOM;
                int lvSpeed = -1;
                int.TryParse(Settings.Default.PortPredkosc, out lvSpeed);
                // The same handle setup appears in OpenDrawerPosnet and
                // PrintFiscalDailyReportPosnet, so a change to the serial string format here
                // should be matched there.
                hDevice = POS_CreateDeviceHandle(POSNET_INTERFACE_RS232);
                POS_SetDebugLevel(hDevice, POSNET_DEBUG_ALL - 1);
                // Builds a string such as "COM3,9600,8,N,1,S": port, speed, 8 data bits, no
                // parity, 1 stop bit and a final S. With an unparsable speed setting the string
                // carries 0.
                POS_SetDeviceParam(hDevice, POSNET_DEV_PARAM_COMSETTINGS, lvPort + "," + lvSpeed.ToString() + ",8,N,1,S");
                hLocalDevice = POS_OpenDevice(hDevice);
                // A failed open is only logged with the library's error text, and the method
                // carries on to the trcancel request.
                if (hLocalDevice == IntPtr.Zero)
                {
                    lvStatus = POS_GetError(hDevice);
                    IntPtr pMessage = POS_GetErrorString(lvStatus, "pl");
                    string lvMessage = Marshal.PtrToStringAnsi(pMessage);
                    LogInfo(lvMessage + " $ " + pMessage.ToString());
                }

                // trcancel runs first so that any transaction left open on the printer is
                // abandoned before a new document starts. A -3 or -4 result, here or at any later
                // step, means RequestFiscal has already closed and destroyed both handles, so the
                // method must return at once and must not reach the close calls at the end.
                lvResult = RequestFiscal(hDevice, hLocalDevice, "trcancel", "");
                if (lvResult < 0) { return lvResult; }

                // The document type comes from the Dokument setting through PrintFiscalReceipt;
                // only "paragony" and "faktury" match, compared case-sensitively.
                if (lvTypDokument.Equals("paragony"))
                {
                    lvResult = RequestFiscal(hDevice, hLocalDevice, "trinit", "bm,1");
                    if (lvResult < 0) { return lvResult; }
                }
                else if (lvTypDokument.Equals("faktury"))
                {
                    string lvBuyerName = string.Empty;
                    string lvBuyerNIP = string.Empty;
                    string lvBuyerData1 = string.Empty;
                    string lvBuyerPostzip = string.Empty;
                    string lvBuyerPostcity = string.Empty;
                    string lvBuyerCountry = string.Empty;

                    // Commas are removed from the NIP before it is sent; other characters such as
                    // dashes or spaces are passed as given.
                    lvBuyerName = lvNabywca.Element("name").Value;
                    lvBuyerNIP = lvNabywca.Element("nip").Value.Replace(",", "");
                    lvBuyerData1 = lvNabywca.Element("address").Value;
                    lvBuyerPostzip = lvNabywca.Element("zip").Value;
                    lvBuyerPostcity = lvNabywca.Element("city").Value;
                    lvBuyerCountry = lvNabywca.Element("country").Value;

                    List<string> lvListBuyer = new List<string>();

                    if (czyOnline)
                    {
                        // The online invoice is built in steps: trfvinit, one trfvfreedata per
                        // footer line, trfvbuyer with the NIP and the pushed name and address,
                        // then trfvnumber with the document number, all before any item line.
                        lvResult = RequestFiscal(hDevice, hLocalDevice, "trfvinit", "cc,0\nln,40");
                        if (lvResult < 0) { return lvResult; }

                        // Each entry is a parameter name and value joined by "$$$", which
                        // RequestFiscal splits and pushes. An entry that does not split into
                        // exactly two parts, for example one with an empty buyer name or a value
                        // that itself holds "$$$", is left out silently.
                        lvListBuyer = new List<string>() { "na$$$" + lvBuyerName, "ad$$$" + lvBuyerData1 + "\n" + lvBuyerPostzip + " " + lvBuyerPostcity };
                        if (!string.IsNullOrEmpty(lvDaneStopka))
                        {
                            // The footer is split into lines on "$$$" with empty parts dropped, so
                            // "Thank you$$$See you" gives two trfvfreedata requests. Lines longer
                            // than 40 characters are shortened before sending.
                            string[] lvStopka = lvDaneStopka.Split(new string[] { "$$$" }, StringSplitOptions.RemoveEmptyEntries);
                            if (lvStopka.Count() > 0)
                            {
                                foreach (string lvStopkaPoz in lvStopka)
                                {
                                    string lvStopkaPozT = lvStopkaPoz;
                                    if (lvStopkaPozT.Length > 0)
                                    {
                                        if (lvStopkaPozT.Length > 40) lvStopkaPozT = lvStopkaPozT.Substring(0, 39);
                                        lvResult = RequestFiscal(hDevice, hLocalDevice, "trfvfreedata", "tx," + lvStopkaPozT + "\nsc,2");
                                        if (lvResult < 0) { return lvResult; }
                                    }
                                }
                            }
                        }
                        // The NIP goes in the parameter string, while the name and the two-line
                        // address go as pushed parameters from lvListBuyer.
                        lvResult = RequestFiscal(hDevice, hLocalDevice, "trfvbuyer", "ni," + lvBuyerNIP + "\nsc,0", lvListBuyer);
                        if (lvResult < 0) { return lvResult; }
                        lvResult = RequestFiscal(hDevice, hLocalDevice, "trfvnumber", "nb," + lvNumber + "\nsc,0");
                        if (lvResult < 0) { return lvResult; }
                    }
                    else
                    {
                        // The offline invoice header goes in one request: number, NIP, buyer name
                        // followed by the address and "zip city" lines, payment term and payment
                        // form, each name,value pair on its own line.
                        lvResult = RequestFiscal(hDevice, hLocalDevice, "trfvinit", "nb," + lvNumber + "\nni," + lvBuyerNIP + "\nna," + lvBuyerName + "\n" + lvBuyerData1 + "\n" + lvBuyerPostzip + " " + lvBuyerPostcity + "\npd," + lvTerminPlatnosci + "\npt," + lvFormaPlatnosci + "\ncc,0");
                        if (lvResult < 0) { return lvResult; }
                    }
                }
                else
                {
                    throw new Exception("Nie obsługiwany typ dokumentu");
                }

                double suma = 0;
                int lvCounter = 1;
                // Every child of items is one line and must hold description, tax, brutto,
                // quantity and unit elements; a missing one throws and the document is abandoned
                // through the catch.
                foreach (XElement lvRecord in lvRP.Elements())
                {
                    string lvPozName = lvRecord.Element("description").Value;
                    if (lvPozName.Length > 80) lvPozName = lvPozName.Substring(0, 79);
                    decimal vat = 0;
                    decimal.TryParse(lvRecord.Element("tax").Value.ToString().Trim(), out vat);
                    double taxDel = 0;
                    double.TryParse(lvRecord.Element("tax").Value.ToString().Trim(), out taxDel);
                    // Type 1 returns the rate slot as a digit from 0 to 6, for A to G in order; a
                    // tax value with no matching slot gives an empty string, which is sent as it
                    // is.
                    string lvVat = GetPtu(vat, 1, lvRecStawki);
                    double lvCashAmount = 0;
                    // The dot is turned into a comma and the value parsed with the current
                    // culture; under a culture with a decimal comma "12.50" gives 12.5, and the
                    // multiplication below makes it 1250 grosze. An unparsable price stays 0.
                    double.TryParse(lvRecord.Element("brutto").Value.ToString().Replace(".", ",").Trim(), out lvCashAmount);
                    lvCashAmount = lvCashAmount * 100;
                    double fdPozCountWhole = 0;
                    double.TryParse(lvRecord.Element("quantity").Value.ToString().Replace(".", ",").Trim(), out fdPozCountWhole);
                    // The amount is the gross price in grosze multiplied by the quantity and
                    // rounded to whole grosze, halves up. For example, 1250 × 2 gives 2500, and
                    // 210 × 0.505 gives 106. This amount is also added to the document total sent
                    // in trpayment and trend.
                    double fdPozAmount = Math.Round(lvCashAmount * fdPozCountWhole, MidpointRounding.AwayFromZero);
                    double fdPayment = fdPozAmount;
                    // The formatting turns the decimal comma into a dot and then strips ".0". This
                    // relies on the result carrying no fraction, since it would also remove a ".0"
                    // found in the middle of a value. The price and the amount sent to the printer
                    // are therefore in grosze.
                    string lvCashAmountS = lvCashAmount.ToString().Replace(',', '.').Replace(",0", "").Replace(".0", "");
                    string lvCashAmountS2 = fdPayment.ToString().Replace(',', '.').Replace(",0", "").Replace(".0", "");
                    string jmPoz = lvRecord.Element("unit").Value;
                    if (jmPoz.Length > 4) jmPoz = jmPoz.Substring(0, 3);
                    // The values sent, in order, are the name, the rate digit, the unit price in
                    // grosze, the quantity with a dot, the line amount in grosze and the unit; for
                    // 2 × 12.50 at slot B this is the name, "1", "1250", "2", "2500" and the unit.
                    lvResult = RequestFiscal(hDevice, hLocalDevice, "trline", "na," + lvPozName + "\nvt," + lvVat + "\npr," + lvCashAmountS + "\nil," + fdPozCountWhole.ToString().Replace(',', '.') + "\nwa," + lvCashAmountS2 + "\njm," + jmPoz);
                    if (lvResult < 0) { return lvResult; }

                    lvCounter = lvCounter + 1;
                    // suma holds the exact sum of the rounded line amounts in grosze, so the
                    // document total always agrees with the lines sent.
                    suma = suma + fdPozAmount;
                }

                // For lines of 2500 and 106 grosze the total string is "2606"; on receipts it is
                // sent both as the payment amount and as the trend total.
                string lvSuma2 = suma.ToString().Replace(",", ".").Replace(",0", "").Replace(".0", "");
                if (lvTypDokument.Equals("paragony"))
                {
                    // 6 is kept for every form not matched below, such as przelew when czyOnline
                    // is false, or an empty form.
                    string lvFormaPlat = "6";
                    // Only the cash comparison strips diacritics, so both "gotówka" and "gotowka"
                    // match. Any form holding "karta", such as "karta" or "karta Visa", is a card.
                    // Transfer maps to "8" only when czyOnline is true.
                    if (RemoveDiacritics(lvFormaPlatnosci.Trim().ToLower()) == "gotowka") { lvFormaPlat = "0"; }
                    else
                        if (lvFormaPlatnosci.Trim().ToLower().IndexOf("karta") > -1) { lvFormaPlat = "2"; }
                        else
                            if (lvFormaPlatnosci.Trim().ToLower() == "kredyt") { lvFormaPlat = "5"; }
                            else
                                if (lvFormaPlatnosci.Trim().ToLower() == "czek") { lvFormaPlat = "3"; }
                                else
                                    if (czyOnline && lvFormaPlatnosci.Trim().ToLower() == "przelew") { lvFormaPlat = "8"; }

                    // fe is sent as 1 without a footer and 0 with one; with a footer, trend is
                    // followed by the trftrln and trftrend requests below.
                    string lvDaneKoniec = "1";

                    if (!string.IsNullOrEmpty(lvDaneStopka))
                        lvDaneKoniec = "0";

                        // Only the assignment above belongs to the preceding if, so trpayment and
                        // trend are sent for every receipt, with a footer or without.
                        lvResult = RequestFiscal(hDevice, hLocalDevice, "trpayment", "ty,"+lvFormaPlat+"\nre,0\nwa," + lvSuma2);
                        if (lvResult < 0) { return lvResult; }
                        lvResult = RequestFiscal(hDevice, hLocalDevice, "trend", "to," + lvSuma2 + "\nfp," + lvSuma2 + "\nfe," + lvDaneKoniec);
                        if (lvResult < 0) { return lvResult; }
                        if (!string.IsNullOrEmpty(lvDaneStopka))
                        {
                            // Here the whole footer is sent as one value, "$$$" separators
                            // included, unlike the online invoice path, which splits it into
                            // lines.
                            lvResult = RequestFiscal(hDevice, hLocalDevice, "trftrln", "id,25\nna," + lvDaneStopka);
                            if (lvResult < 0) { return lvResult; }
                            lvResult = RequestFiscal(hDevice, hLocalDevice, "trftrend", "");
                            if (lvResult < 0) { return lvResult; }
                        }
                }
                else if (lvTypDokument.Equals("faktury"))
                {
                    // Online invoices already carried the footer as free data lines before the
                    // buyer block, so nothing is added here; offline invoices send it once as a
                    // trfvcomment.
                    if (czyOnline)
                    {
                        //nix, ujelniono przed druukiem
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(lvDaneStopka)) lvResult = RequestFiscal(hDevice, hLocalDevice, "trfvcomment", "nc," + lvDaneStopka);
                        if (lvResult < 0) { return lvResult; }
                    }
                    // valid is false, so a non-OK status from trend is only logged and does not
                    // throw; the invoice still ends with result 1 unless one of the two special
                    // status codes comes back.
                    lvResult = RequestFiscal(hDevice, hLocalDevice, "trend", "to," + lvSuma2,null,false);
                    if (lvResult < 0) { return lvResult; }
                }

                // These close calls are reached only on the success path. If an exception is
                // thrown anywhere above, the catch below closes and destroys the handles.
                POS_CloseDevice(hLocalDevice);
                POS_DestroyDeviceHandle(hDevice);
                lvResult = 1;
            }
            catch(Exception ex)
            {
                // Exceptions come from a missing XML element, an unsupported document type or a
                // non-OK status thrown by RequestFiscal; in each case both handles are released
                // here and 0 is returned.
                LogInfo(ex.Message);
                CancelDevice(hDevice, hLocalDevice);
                lvResult = 0;
            }
            return lvResult;
        }

        /// <summary>
        /// Decomposes the text to FormD, drops nonspacing marks and recomposes, so "gotówka"
        /// becomes "gotowka". Letters that have no decomposed form, such as "ł", pass through
        /// unchanged.
        /// </summary>
        private static string RemoveDiacritics(string text)
        {
            string normalizedText = text.Normalize(NormalizationForm.FormD);
            StringBuilder result = new StringBuilder();
            foreach (char character in normalizedText)
            {
                UnicodeCategory unicodeCategory = CharUnicodeInfo.GetUnicodeCategory(character);
                if (unicodeCategory != UnicodeCategory.NonSpacingMark)
                {
                    result.Append(character);
                }
            }
            return result.ToString().Normalize(NormalizationForm.FormC);
        }

        /// <summary>
        /// Runs one Posnet command synchronously: creates the request, pushes any extra parameters,
        /// posts it, waits, reads the status and destroys the request. It returns 1 on success, and
        /// also on failure when valid is false; -4 and -3 on the two special codes after the
        /// handles are released; and throws on any other failure when valid is true.
        /// </summary>
        private static int RequestFiscal(IntPtr hDevice, IntPtr hLocalDevice,string pmCommand,string pmArgum,List<string> pmArgumParam = null,bool valid=true)
        {
            uint lvStatus = 0;
            IntPtr hRequest = IntPtr.Zero;

            // A parameter string that is empty or only whitespace selects the plain request; a
            // null one makes Trim throw.
            if (pmArgum.Trim().Equals(""))
                hRequest = POS_CreateRequest(hLocalDevice, pmCommand);
            else
                hRequest = POS_CreateRequestEx(hLocalDevice, pmCommand, pmArgum);

            string dodpar = string.Empty;
            // Each "$$$"-joined entry becomes one pushed parameter; dodpar only collects them for
            // the log line below.
            if (pmArgumParam != null && pmArgumParam.Any())
            {
                var delimiter = "$$$";
                foreach (var parParam in pmArgumParam)
                {
                    var lvArgum = parParam.Split(new string[] { delimiter }, StringSplitOptions.RemoveEmptyEntries);
                    if (lvArgum != null)
                    {
                        if (lvArgum.Count() == 2)
                        {
                            POS_PushRequestParam(hRequest, lvArgum[0], lvArgum[1]);
                            dodpar = dodpar + lvArgum[0] + "," + lvArgum[1] + "\n";
                        }
                    }
                }
            }
            // If the wait runs out before the request completes, the status read next is what
            // decides the outcome.
            POS_PostRequest(hRequest, POSNET_REQMODE_SPOOL);
            POS_WaitForRequestCompleted(hRequest, 2000);

            // Every command is logged with its parameters and status, so invoice logs hold the
            // buyer details as well.
            lvStatus = POS_GetRequestStatus(hRequest);
            LogInfo(pmCommand + ": " + pmArgum + " " + dodpar + " - stat: " + lvStatus.ToString() + ", hRequest: " + hRequest.ToString());
            // Two status codes are handled specially and both free the device handles. 0x10006
            // (65542) only closes the device and returns -4. 0x430ABA (4393018) first cancels the
            // transaction and then closes the device, returning -3. In both paths the request is
            // destroyed before the device is closed, by CancelTran in the second, and the handles
            // are no longer usable afterwards.
            if (lvStatus == 0x10006) {
                LogInfo("stat == 65542 trcancel");
                POS_DestroyRequest(hRequest);
                CancelDevice(hDevice, hLocalDevice);
                return -4;
            } else if (lvStatus == 0x430ABA) {
                LogInfo("stat == 4393018 trcancel");
                try
                {
                    CancelTran(hLocalDevice, hRequest);
                }
                catch (Exception ex)
                {
                    LogInfo(ex.Message);
                }
                try
                {
                    CancelDevice(hDevice, hLocalDevice);
                }
                catch (Exception ex)
                {
                    LogInfo(ex.Message);
                }
                return -3;}
            else if (lvStatus != POSNET_STATUS_OK & valid)
            {
                IntPtr pMessage = POS_GetErrorString(lvStatus, "pl");
                string lvMessage = Marshal.PtrToStringAnsi(pMessage);
                LogInfo(lvMessage + " $ " + pMessage.ToString());
                POS_DestroyRequest(hRequest);
                throw new Exception("status: " + lvStatus.ToString() + " - " + pmCommand + ": " + pmArgum);
            }
            else if (lvStatus != POSNET_STATUS_OK & !valid)
            {
                IntPtr pMessage = POS_GetErrorString(lvStatus, "pl");
                string lvMessage = Marshal.PtrToStringAnsi(pMessage);
                LogInfo(lvMessage + " $ " + pMessage.ToString());
            }
            // Reached on success and on a failure with valid false; both return 1 after the
            // request is destroyed.
            POS_DestroyRequest(hRequest);
            return 1;
        }

        /// <summary>
        /// Releases the local handle before the global one and skips each handle that is zero;
        /// callers zero their handles after a negative RequestFiscal result so that a later call
        /// here does nothing.
        /// </summary>
        static void CancelDevice(IntPtr hDevice, IntPtr hLocalDevice)
        {
            if (hLocalDevice != IntPtr.Zero)
            {
                LogInfo("POS_CloseDevice(hLocalDevice) hLocalDevice:" + hLocalDevice.ToString());
                POS_CloseDevice(hLocalDevice);
            }
            if (hDevice != IntPtr.Zero)
            {
                LogInfo("POS_DestroyDeviceHandle(hDevice) hDevice: " + hDevice.ToString());
                POS_DestroyDeviceHandle(hDevice);
            }
        }

        /// <summary>
        /// Replaces the failed request with a fresh trcancel: the old request is destroyed, a new
        /// one is posted in spool mode and awaited with 5000, then destroyed. Its status is not
        /// checked, and the reassigned hRequest is a local copy, so the caller's value does not
        /// change.
        /// </summary>
        static void CancelTran(IntPtr hLocalDevice,IntPtr hRequest)
        {
            LogInfo("trcancel1");
            if (hRequest != IntPtr.Zero)
            {
                POS_DestroyRequest(hRequest);
            }
            LogInfo("trcancel2");
            hRequest = POS_CreateRequest(hLocalDevice, "trcancel");
            LogInfo("trcancel3");
            POS_PostRequest(hRequest, POSNET_REQMODE_SPOOL);
            LogInfo("trcancel4");
            POS_WaitForRequestCompleted(hRequest, 5000);
            LogInfo("trcancel5");
            POS_DestroyRequest(hRequest);
            LogInfo("trcancel6");
        }

        /// <summary>
        /// Prints through the THERMAL ActiveX control: opens the port, goes on only when the DLE
        /// reply shows ONL=1, then sends LBTREXITCAN, LBTRSHDR with the line count, one LBTRSLN per
        /// item and LBTREXIT with the total. Returns 1 only when LBTREXIT returns 0 and 0
        /// otherwise; the port is closed and the control disposed in finally.
        /// </summary>
        public static int PrintFiscalReceiptThermal(string lvId, string lvNumber, XElement lvRP, int lvCount, string lvDaneStopka, string lvTypDokument, string lvFormaPlatnosci, string lvTerminPlatnosci, XElement lvNabywca, XElement lvRecStawki)
        {
            int lvResult = 0;
            int lvReturn = -1;
            string lvPort = Settings.Default.PortCOM;
            int lvSpeed = -1;
            int.TryParse(Settings.Default.PortPredkosc, out lvSpeed);
            LogDzialania("Wydruk dokumentu " + lvTypDokument + " " + lvNumber);
            AxTHERMALLIBLib.AxThermalLib thePrinter = null;
            try
            {
                // The control is created in code without a host window, and CreateControl runs
                // before any THL or LB call.
                thePrinter = new AxTHERMALLIBLib.AxThermalLib();
                thePrinter.CreateControl();
                // The results of THLOpenPortEx and of the LB calls before LBTREXIT are only logged
                // and do not stop the sequence.
                lvReturn = thePrinter.THLOpenPortEx(true, lvPort, lvSpeed);
                LogInfo("THLOpenPortEx: " + lvReturn.ToString());
                string lvTxt = thePrinter.THLSendDLE();
                LogInfo("THLSendDLE: " + lvTxt);
                // A reply without ONL=1 shows a message and returns 0 without sending any
                // transaction command.
                if (lvTxt.IndexOf("ONL=1") > -1)
                {
                    lvTxt = thePrinter.LBIDRQ();
                    LogInfo("LBIDRQ: " + lvTxt);

                    lvReturn = thePrinter.LBTREXITCAN(0, "", "", "");
                    LogInfo("LBTREXITCAN: " + lvReturn.ToString());
                    // lvCount is the number of item elements, counted in PrintFiscalReceipt, cast
                    // to short.
                    lvReturn = thePrinter.LBTRSHDR((short)lvCount, 0, "", "", "");
                    LogInfo("LBTRSHDR: " + lvReturn.ToString() + "|" + lvCount.ToString());
                    double suma = 0;
                    int lvCounter = 1;
                    foreach (XElement lvRecord in lvRP.Elements())
                    {
                        string lvPozName = lvRecord.Element("description").Value;
                        if (lvPozName.Length > 40) lvPozName = lvPozName.Substring(0, 39);
                        decimal vat = 0;
                        decimal.TryParse(lvRecord.Element("tax").Value.ToString().Trim(), out vat);
                        double taxDel = 0;
                        double.TryParse(lvRecord.Element("tax").Value.ToString().Trim(), out taxDel);
                        // Type 0 returns the rate slot letter A to G, or an empty string when no
                        // slot matches.
                        string lvVat = GetPtu(vat, 0, lvRecStawki);
                        double rabat = 0;
                        double cena = 0;
                        double.TryParse(lvRecord.Element("brutto").Value.ToString().Replace(".", ",").Trim(), out cena);
                        double ilosc = 0;
                        double.TryParse(lvRecord.Element("quantity").Value.ToString().Replace(".", ",").Trim(), out ilosc);
                        // Math.Round with two decimals rounds midpoints to even, so an exact 0.125
                        // would become 0.12, unlike the away-from-zero rounding of the Posnet
                        // path; 12.5 × 2 gives 25.
                        double totalSum = Math.Round(cena * ilosc, 2);
                        double fdPayment = totalSum;

                        bool normalnaCena = true;
                        // rabat is always 0 here, so the discount branch and the rounding check
                        // never run, and every line goes through the plain LBTRSLN call.
                        if (rabat > 0)
                        {
                            //wariant przy rabacie to sprawdzenie czy nie ma zaokrągleń które zmieniają wartość pozycji
                            double cNetto = 0;
                            double totalSumB = Math.Round(cNetto * (1 + taxDel / 100), 2);
                            double totalSumC = Math.Round(totalSumB * ilosc, 2);
                            if (totalSumC == totalSum)
                            {
                                //jak taka sama to nie ma robic rabatu
                                normalnaCena = false;
                            }
                        }

                        if (rabat > 0 & normalnaCena)
                        {
                            double pozCena = totalSum / ilosc;
                            double pozRabat = 100 - rabat;
                            pozCena = pozCena * 100 / pozRabat;
                            cena = Math.Round(pozCena, 2);
                            fdPayment = Math.Round(cena * ilosc, 2);
                            lvReturn = thePrinter.LBTRSLN((short)lvCounter, 2, 1, lvPozName, ilosc.ToString("0.000").Replace(',', '.'), lvVat, cena.ToString("0.00").Replace(',', '.'), fdPayment.ToString("0.00").Replace(',', '.'), rabat.ToString("0.00").Replace(',', '.'), "");
                            LogInfo("LBTRSLN: " + lvReturn.ToString() + "|" + lvCounter.ToString() + "|rabat|" + lvPozName + "|" + ilosc.ToString("0.000").Replace(',', '.') + "|" + lvVat + "|" + cena.ToString("0.00").Replace(',', '.') + "|" + fdPayment.ToString("0.00").Replace(',', '.') + "|" + rabat.ToString("0.00").Replace(',', '.'));
                            suma = Math.Round(suma + totalSum, 2);
                        }
                        else
                        {
                            // Price and amount are formatted with two decimals and quantity with
                            // three, commas turned into dots, so 12.5 × 2 is sent as "12.50",
                            // "2.000" and "25.00"; lvCounter, starting at 1, is the first
                            // argument.
                            lvReturn = thePrinter.LBTRSLN((short)lvCounter, 0, 0, lvPozName, ilosc.ToString("0.000").Replace(',', '.'), lvVat, cena.ToString("0.00").Replace(',', '.'), fdPayment.ToString("0.00").Replace(',', '.'), "0", "");
                            LogInfo("LBTRSLN: " + lvReturn.ToString() + "|" + lvCounter.ToString() + "|" + lvPozName + "|" + ilosc.ToString("0.000").Replace(',', '.') + "|" + lvVat + "|" + cena.ToString("0.00").Replace(',', '.') + "|" + fdPayment.ToString("0.00").Replace(',', '.'));
                            suma = suma + fdPayment;
                        }
                        lvCounter = lvCounter + 1;
                    }

                    // The footer mode passed to LBTREXIT is 1 without a footer and 2 with one.
                    int lvDaneKoniec = 1;
                    if (!string.IsNullOrEmpty(lvDaneStopka))
                    {
                        lvDaneKoniec = 2;
                    }
                    // The total is formatted with plain ToString and a dot rather than "0.00", so
                    // 25 is sent as "25" and 27.5 as "27.5".
                    lvReturn = thePrinter.LBTREXIT(0, (short)lvDaneKoniec, 0, "", "Numer: " + lvNumber, lvDaneStopka, "", suma.ToString().Replace(",", "."), suma.ToString().Replace(",", "."), "0");
                    LogInfo("LBTREXIT: " + lvReturn.ToString() + "|Numer: " + lvNumber + "|" + suma.ToString().Replace(",", "."));

                    if (lvReturn == 0)
                    {
                        lvResult = 1;
                    }
                }
                else
                {
                    System.Windows.MessageBox.Show("Drukarka nie jest w trybie online");
                    lvResult = 0;
                }

            }
            catch (Exception ex)
            {
                LogInfo(ex.Message);
                lvResult = 0;
            }
            finally
            {
                // Runs on every exit once the control exists, including the offline and exception
                // paths.
                if (thePrinter != null)
                {
                    lvReturn = thePrinter.THLClosePort();
                    LogInfo("THLClosePort: " + lvReturn.ToString());
                    thePrinter.Dispose();
                }
            }
            return lvResult;
        }

        /// <summary>
        /// Prints through the Novitus COM object: opens the port from PortCOM, cancels any open
        /// receipt or invoice, opens a new one, prints each item and closes with a summary. Returns
        /// 1 on a successful close, -6 when opening the invoice, an invoice line or closing the
        /// invoice fails, and 0 otherwise; the finally closes the port on every path, including the
        /// -6 returns.
        /// </summary>
        public static int PrintFiscalReceiptNovitus(string lvId, string lvNumber, XElement lvRP, int lvCount, string lvDaneStopka,string lvTypDokument, string lvFormaPlatnosci, string lvTerminPlatnosci, XElement lvNabywca, XElement lvRecStawki)
        {
            int lvResult = 0;
            string lvPort = Settings.Default.PortCOM;
            int lvSpeed = -1;
            int.TryParse(Settings.Default.PortPredkosc, out lvSpeed);
            LogDzialania("Wydruk dokumentu " + lvTypDokument + " " + lvNumber);
            // Both objects are replaced with ones made by lvPF before use: items by
            // CreateInvoiceItem and the close parameters by CreateInvoiceCloseParameters.
            OICFPInvoiceItem lvIntItems = new OICFPInvoiceItemClass();
            OICFPInvoiceCloseParameters lvInvParams = new OICFPInvoiceCloseParametersClass();

            OICFiscalPrinterClass lvPF = null;
            try
            {
                lvPF = new OICFiscalPrinterClass();
                // The driver saved in the settings is set for every document; with none saved it
                // is "HD ONLINE PL 1.0", as Window2 offers it.
                if (string.IsNullOrEmpty(Settings.Default.PrinterDriverNovitus)) 
                    lvPF.PrinterDriver = "HD ONLINE PL 1.0";
                else 
                    lvPF.PrinterDriver = Settings.Default.PrinterDriverNovitus;

                lvPF.PortName = lvPort;

                lvPF.Open();

                decimal suma;

                // Receipts abort any open receipt before opening and invoices cancel any open
                // invoice, so a document left open by an earlier failure does not block this one.
                if (lvTypDokument.Equals("paragony"))
                {   
                    lvPF.AbortReceipt();

                    lvPF.OpenReceipt();
                }
                else if (lvTypDokument.Equals("faktury"))
                {
                    lvPF.InvoiceCancel();

                    string lvBuyerName = string.Empty;
                    string lvBuyerNIP = string.Empty;
                    string lvBuyerData1 = string.Empty;
                    string lvBuyerPostzip = string.Empty;
                    string lvBuyerPostcity = string.Empty;
                    string lvBuyerCountry = string.Empty;

                    // The buyer is read from differently named elements than in the Posnet path:
                    // nazwa, nip, ulica_i_numer, kod_pocztowy, miejscowosc and kraj_id. A buyer
                    // element built for the Posnet path throws here, and the catch returns 0.
                    lvBuyerName = lvNabywca.Element("nazwa").Value;
                    lvBuyerNIP = lvNabywca.Element("nip").Value.Replace(",", "");
                    lvBuyerData1 = lvNabywca.Element("ulica_i_numer").Value;
                    lvBuyerPostzip = lvNabywca.Element("kod_pocztowy").Value;
                    lvBuyerPostcity = lvNabywca.Element("miejscowosc").Value;
                    lvBuyerCountry = lvNabywca.Element("kraj_id").Value;

                    OICFPInvoiceOpenParameters lvParams = lvPF.CreateInvoiceOpenParameters();
                    lvParams.PrintFlags = 18981;
                    lvParams.AdditionalCopyCount = 0;
                    lvParams.InvoiceNumber = lvNumber;
                    lvParams.PaymentForm = lvFormaPlatnosci;
                    lvParams.BuyerTaxPayerID = lvBuyerNIP;
                    lvParams.BuyerName = lvBuyerName;
                    lvParams.BuyerData.Add(lvBuyerData1);
                    lvParams.BuyerData.Add(lvBuyerPostzip + " " + lvBuyerPostcity);
                    lvParams.PaymentTimeLimit = lvTerminPlatnosci;
                    lvParams.SummaryFlags = 0;

                    LogInfo("Faktura: " + lvParams.InvoiceNumber + ", BuyerName: " + lvParams.BuyerName + ", nip: " + lvParams.BuyerTaxPayerID + ", PaymentForm: " + lvParams.PaymentForm + ", PaymentTimeLimit: " + lvParams.PaymentTimeLimit + ", SaleDate: " + lvParams.SaleDate.ToString());
                    // A failed open returns -6 straight away; the finally still closes the port.
                    bool lvR = lvPF.InvoiceOpen(lvParams);
                    if (!lvR)
                    {
                        LogInfo("Otwarcie faktury nie powiodło się: " + lvPF.LastNativeErrorMessage.ToString() + " " + lvPF.LastErrorMessage.ToString());
                        return -6;
                    }
                    else
                    {
                        LogInfo("Otwarcie faktury ok");
                    }

                    // Total starts at 0 and collects the Value of every printed item, so it equals
                    // the sum of the item values sent.
                    lvInvParams = lvPF.CreateInvoiceCloseParameters();
                    lvInvParams.Total = 0;

                }
                else
                {
                    throw new Exception("Nie obsługiwany typ dokumentu");
                }

                suma = 0;
                int lvCounter = 1;
                // Each item needs description, tax, brutto and quantity elements, and invoice
                // items also need jm rather than the unit element the Posnet path reads.
                foreach (XElement lvRecord in lvRP.Elements())
                {
                    string lvPozName = lvRecord.Element("description").Value;
                    if (lvPozName.Length > 40) lvPozName = lvPozName.Substring(0, 39);
                    decimal vat = 0;
                    decimal.TryParse(lvRecord.Element("tax").Value.ToString().Trim(), out vat);
                    string lvVat = GetPtu(vat, 0, lvRecStawki);
                    decimal rabat = 0;
                    decimal cena = 0;
                    decimal.TryParse(lvRecord.Element("brutto").Value.ToString().Replace(".", ",").Trim(), out cena);
                    decimal ilosc = 0;
                    decimal.TryParse(lvRecord.Element("quantity").Value.ToString().Replace(".", ",").Trim(), out ilosc);
                    double dIlosc = 0;
                    // Quantity is parsed twice, as decimal for the sums and as double for the
                    // driver calls that take a double.
                    double.TryParse(lvRecord.Element("quantity").Value.ToString().Replace(".", ",").Trim(), out dIlosc);
                    // The line total is quantity times price computed in double, passed through
                    // UtilsRound.RoundToEx and turned back to decimal; it is the value sent for
                    // the line and added to the sums.
                    decimal totalSum = (decimal)UtilsRound.RoundToEx((double)ilosc * (double)cena);
                    decimal fdPayment = totalSum;

                    bool normalnaCena = true;
                    if (rabat > 0)
                    {
                            //wariant przy rabacie to sprawdzenie czy nie ma zaokrągleń które zmieniają wartość pozycji
                            decimal cNetto = 0;
                            decimal totalSumB = (decimal)UtilsRound.RoundToEx((double)cNetto * (double)(1 + vat / 100));
                            decimal totalSumC = (decimal)UtilsRound.RoundToEx((double)totalSumB * (double)ilosc);
                            if (totalSumC == totalSum)
                            {
                                //jak taka sama to nie ma robic rabatu
                                normalnaCena = false;
                            }
                    }
                    if (lvTypDokument.Equals("paragony"))
                    {
                        if (rabat > 0 & normalnaCena)
                        {
                            decimal pozCena = totalSum / ilosc;
                            decimal pozRabat = 100 - rabat;
                            pozCena = pozCena * 100 / pozRabat;
                            cena = (decimal)UtilsRound.RoundToEx((double)pozCena);
                            totalSum = (decimal)UtilsRound.RoundToEx((double)cena * (double)ilosc);
                            lvPF.ReceiptItemEx(lvPozName, lvVat, cena, dIlosc, "", totalSum, rabat, OICFPDiscountType.OICFP_DCT_PRSNTG);
                            suma = (decimal)UtilsRound.RoundToEx((double)suma + (double)fdPayment);
                        }
                        else
                        {
                            // Without a discount each receipt line sends the rate letter, price,
                            // quantity and line total, and suma adds the same total.
                            lvPF.ReceiptItem(lvPozName, lvVat, cena, dIlosc, "", totalSum);
                            suma = suma + totalSum;
                        }
                    }
                    else if (lvTypDokument.Equals("faktury"))
                    {
                        string jm = lvRecord.Element("jm").Value;
                        if (jm.Length > 4) jm = jm.Substring(0, 3);

                        // A fresh item object is created for every line and filled with the name,
                        // unit, rate letter, price and line total; Description is left empty.
                        lvIntItems = lvPF.CreateInvoiceItem();
                        lvIntItems.Name = lvPozName;
                        lvIntItems.Description = "";
                        lvIntItems.Quantity = dIlosc;
                        lvIntItems.QuantityUnit = jm;
                        lvIntItems.TaxRate = lvVat;
                        lvIntItems.Price = decimal.ToDouble(cena);
                        lvIntItems.Value = decimal.ToDouble(totalSum);
                        LogInfo("Pozycja: " + lvIntItems.Name +  ", Quantity: " + lvIntItems.Quantity.ToString() + ", unit: " + lvIntItems.QuantityUnit + ", TaxRate: " + lvIntItems.TaxRate + ", Price: " + lvIntItems.Price.ToString() + ", Value: " + lvIntItems.Value.ToString());
                        bool lvR = lvPF.InvoicePrintItem(lvIntItems);

                        if (!lvR)
                        {
                            LogInfo("Wydruk pozycji faktury nie powiódł się: " + lvPF.LastNativeErrorMessage.ToString() + " " + lvPF.LastErrorMessage.ToString());
                            // A failed line cancels the invoice before returning -6.
                            lvPF.InvoiceCancel();
                            return -6;
                        }
                        else
                        {
                            LogInfo("Pozycja ok");
                        }

                        lvInvParams.Total = lvInvParams.Total + lvIntItems.Value;
                    }
                    lvCounter = lvCounter + 1;
                }

                if (lvTypDokument.Equals("paragony"))
                {
                    OICFPReceiptSummary lvRecepSummary = lvPF.CreateReceiptSummary();
                    // The summary lists the receipt value and a cash payment, both equal to suma.
                    lvRecepSummary.Amounts.Add(7, "Razem: ", suma, "Wartość paragonu");
                    lvRecepSummary.Amounts.Add(0, "Wpłata: ", suma, "Wpłata gotówkowa");

                    if (!string.IsNullOrEmpty(lvDaneStopka))
                    {
                        lvDaneStopka = ", " + lvDaneStopka;
                    }
                    // SystemNumber carries "Numer: " and the document number, followed by ", " and
                    // the footer when one is given, for example "Numer: 15, Thank you".
                    lvRecepSummary.SystemNumber = "Numer: " + lvNumber + lvDaneStopka;
                    // A false close leaves lvResult at 0, and no abort is sent.
                    bool lvR = lvPF.CloseReceiptEx2(lvRecepSummary);
                    if (lvR)
                    {
                        lvResult = 1;
                    }
                }
                else if (lvTypDokument.Equals("faktury"))
                {
                    // Cash is 0, and the footer, when present, is added as a single footer line.
                    lvInvParams.Cash = 0;

                    if (!string.IsNullOrEmpty(lvDaneStopka))
                    {
                        lvInvParams.FooterLines.Add(lvDaneStopka);
                    }

                    //wartość faktury musi być równa sumie wartości wydrukowanych pozycji
                    LogInfo("Wydruk faktury " + lvInvParams.Total.ToString() + ", Cash: " + lvInvParams.Cash.ToString());
                    // The driver timeout is raised to 60000 around InvoiceClose and set back after
                    // a successful close.
                    int lvTimeout = lvPF.Timeout;
                    lvPF.Timeout = 60000;
                    bool lvR = lvPF.InvoiceClose(lvInvParams);
                    if (!lvR)
                    {
                        LogInfo("Wydruk faktury nie powiódł się: " + lvPF.LastNativeErrorMessage.ToString() + " " + lvPF.LastErrorMessage.ToString());

                        // After a failed close the printer info is refreshed so that the logged
                        // error messages reflect its current state; then the invoice is cancelled
                        // and -6 returned.
                        lvR = lvPF.RefreshPrinterInfo();
                        if (lvR)
                        {
                            LogInfo("Błędy: " + lvPF.LastNativeErrorMessage.ToString() + " " + lvPF.LastErrorMessage.ToString());
                        }
                        lvPF.InvoiceCancel();
                        return -6;
                    }
                    else
                    {
                        LogInfo("Wydruk ok");
                        lvResult = 1;
                    }
                    lvPF.Timeout = lvTimeout;
                }
            }
            catch (Exception ex)
            {
                LogInfo(ex.Message);
                lvResult = 0;
            }
            finally
            {
                if (lvPF != null)
                {
                    lvPF.Close();
                    LogInfo("lvPF.Close()");
                }
            }
            return lvResult;
        }

        /// <summary>
        /// Prints one document received from the panel with the print method of the protocol
        /// setting, as Dokument (paragony or faktury), online or not after CzyOnline. Returns that
        /// method's result, or 0 for an unknown protocol.
        /// </summary>
        public static int PrintFiscalReceipt(XElement lvDokument)
        {
            // The explicit string conversions give null for a missing id, number, footer, payment
            // or term element instead of throwing; a missing items element makes the Count call
            // below throw before any printer is touched.
            string lvId = (string)lvDokument.Element("id");
            string lvNumber = (string)lvDokument.Element("number");
            XElement lvRP = lvDokument.Element("items");
            string lvDaneStopka = (string)lvDokument.Element("footer");
            string lvFormaPlatnosci = (string)lvDokument.Element("payment");
            string lvTerminPlatnosci = (string)lvDokument.Element("term");
            XElement lvNabywca = lvDokument.Element("buyer");
            XElement lvRecStawki = lvDokument.Element("rates");
            int lvCount = lvRP.Elements().Count();
            string lvTypDokument = Settings.Default.Dokument;
            // The protocol setting is lower-cased and trimmed, so " Posnet" and "POSNET" both
            // select the Posnet path; only that path receives the CzyOnline setting.
            string lvDrukarkaFiskalnaType = Settings.Default.Protokol.ToLower().Trim();
            if (lvDrukarkaFiskalnaType.Equals("thermal"))
            {
                return PrintFiscalReceiptThermal(lvId, lvNumber, lvRP, lvCount, lvDaneStopka, lvTypDokument, lvFormaPlatnosci, lvTerminPlatnosci, lvNabywca, lvRecStawki);
            }
            else if (lvDrukarkaFiskalnaType.Equals("posnet"))
            {
                return PrintFiscalReceiptPosnet(lvId, lvNumber, lvRP, lvCount, lvDaneStopka, lvTypDokument, lvFormaPlatnosci, lvTerminPlatnosci, lvNabywca, lvRecStawki, Settings.Default.CzyOnline);
            }
            else if (lvDrukarkaFiskalnaType.Equals("novitus"))
            {
                return PrintFiscalReceiptNovitus(lvId, lvNumber, lvRP, lvCount, lvDaneStopka, lvTypDokument, lvFormaPlatnosci, lvTerminPlatnosci, lvNabywca, lvRecStawki);
            }
            // An unknown or empty protocol setting prints nothing and returns 0.
            return 0;
        }

        /// <summary>
        /// Chooses a daily report routine based on the protocol setting. "thermal" uses the THERMAL
        /// control, and "posnet" uses the Posnet library. Novitus and unknown values do nothing. A
        /// null setting makes ToLower throw.
        /// </summary>
        public static void PrintFiscalDailyReport()
        {
            string lvDrukarkaFiskalnaType = Settings.Default.Protokol.ToLower().Trim();
            if (lvDrukarkaFiskalnaType.Equals("thermal"))
            {
                PrintFiscalDailyReportThermal();
            }
            else if (lvDrukarkaFiskalnaType.Equals("posnet"))//posnet
            {
                PrintFiscalDailyReportPosnet();
            }
            else if (lvDrukarkaFiskalnaType.Equals("novitus"))
            {
            }
        }

        
        /// <summary>
        /// Prints the daily report on the THERMAL control only when the DLE reply holds ONL=1; an
        /// offline printer ends silently without a message. Errors show a generic message box and
        /// are logged, and the port is closed and the control disposed in finally.
        /// </summary>
        public static void PrintFiscalDailyReportThermal()
        {
            AxTHERMALLIBLib.AxThermalLib thePrinter = null;
            try
            {
                thePrinter = new AxTHERMALLIBLib.AxThermalLib();
                thePrinter.CreateControl();
                string lvPort = Settings.Default.PortCOM;
                int lvSpeed = -1;
                int.TryParse(Settings.Default.PortPredkosc, out lvSpeed);
                int lvReturn = thePrinter.THLOpenPortEx(true, lvPort, lvSpeed);
                string lvTxt = thePrinter.THLSendDLE();

                if (lvTxt.IndexOf("ONL=1") > -1)
                {
                    lvReturn += thePrinter.THLSendBel();
                    lvReturn += thePrinter.LBDAYREP(10, 1, "", "");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Podczas drukowania wystąpił błąd");
                LogInfo(ex.Message);
            }
            finally
            {
                if (thePrinter != null)
                {
                    thePrinter.THLClosePort();
                    thePrinter.Dispose();
                }
            }
        }

        /// <summary>
        /// Opens the cash drawer through Posnet. The handles are closed and destroyed in finally,
        /// unless RequestFiscal already tore them down on one of its special status codes.
        /// </summary>
        public static void OpenDrawerPosnet()
        {
            IntPtr hDevice = IntPtr.Zero;
            IntPtr hLocalDevice = IntPtr.Zero;
            uint lvStatus = 0;

            try
            {
                string lvPort = Settings.Default.PortCOM;
                int lvSpeed = -1;
                int.TryParse(Settings.Default.PortPredkosc, out lvSpeed);
                hDevice = POS_CreateDeviceHandle(POSNET_INTERFACE_RS232);
                POS_SetDebugLevel(hDevice, POSNET_DEBUG_ALL - 1);
                POS_SetDeviceParam(hDevice, POSNET_DEV_PARAM_COMSETTINGS, lvPort + "," + lvSpeed.ToString() + ",8,N,1,S");
                hLocalDevice = POS_OpenDevice(hDevice);
                if (hLocalDevice == IntPtr.Zero)
                {
                    lvStatus = POS_GetError(hDevice);
                    IntPtr pMessage = POS_GetErrorString(lvStatus, "pl");
                    string lvMessage = Marshal.PtrToStringAnsi(pMessage);
                    LogInfo(lvMessage);
                }
                // -3 and -4 mean RequestFiscal has already closed and destroyed both handles.
                if (RequestFiscal(hDevice, hLocalDevice, "opendrwr", "") < 0) { hDevice = IntPtr.Zero; hLocalDevice = IntPtr.Zero; }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Podczas drukowania wystąpił błąd");
                LogInfo(ex.Message);
            }
            finally
            {
                CancelDevice(hDevice, hLocalDevice);
            }
        }

        /// <summary>
        /// Only the Posnet protocol opens the drawer; thermal, novitus and unknown values do
        /// nothing, and a null setting makes ToLower throw.
        /// </summary>
        public static void OpenDrawer()
        {
            string lvDrukarkaFiskalnaType = Settings.Default.Protokol.ToLower().Trim();
            if (lvDrukarkaFiskalnaType.Equals("thermal"))
            {
            }
            else if (lvDrukarkaFiskalnaType.Equals("posnet"))//posnet
            {
                OpenDrawerPosnet();             
            }
            else if (lvDrukarkaFiskalnaType.Equals("novitus"))
            {
            }
        }


        /// <summary>
        /// Prints the Posnet daily report. The handles are closed afterwards, as in
        /// OpenDrawerPosnet.
        /// </summary>
        public static void PrintFiscalDailyReportPosnet()
        {
            IntPtr hDevice = IntPtr.Zero;
            IntPtr hLocalDevice = IntPtr.Zero;
            uint lvStatus = 0;

            try
            {
                string lvPort = Settings.Default.PortCOM;
                int lvSpeed = -1;
                int.TryParse(Settings.Default.PortPredkosc, out lvSpeed);
                hDevice = POS_CreateDeviceHandle(POSNET_INTERFACE_RS232);
                POS_SetDebugLevel(hDevice, POSNET_DEBUG_ALL - 1);
                POS_SetDeviceParam(hDevice, POSNET_DEV_PARAM_COMSETTINGS, lvPort + "," + lvSpeed.ToString() + ",8,N,1,S");
                hLocalDevice = POS_OpenDevice(hDevice);
                if (hLocalDevice == IntPtr.Zero)
                {
                    lvStatus = POS_GetError(hDevice);
                    IntPtr pMessage = POS_GetErrorString(lvStatus, "pl");
                    string lvMessage = Marshal.PtrToStringAnsi(pMessage);
                    LogInfo(lvMessage);
                }
                    // -3 and -4 mean RequestFiscal has already closed and destroyed both handles.
                    if (RequestFiscal(hDevice, hLocalDevice, "dailyrep", "") < 0) { hDevice = IntPtr.Zero; hLocalDevice = IntPtr.Zero; }
            }
            catch(Exception ex)
            {
                MessageBox.Show("Podczas drukowania wystąpił błąd");
                LogInfo(ex.Message);
            }
            finally
            {
                CancelDevice(hDevice, hLocalDevice);
            }
        }

        private static string GetPaymentType(int pmType)
        {
            string refoundFiscalPaymentType = "";
            return refoundFiscalPaymentType;
        }

        /// <summary>
        /// Maps a tax value to the first of the rate slots A to G whose text in the rate table
        /// holds that value. pmType 0 returns the letter, as the THERMAL and Novitus paths use it,
        /// and 1 returns a digit from 0 to 6 for Posnet. Any other pmType, or no match, returns an
        /// empty string.
        /// </summary>
        public static string GetPtu(decimal pmVat, int pmType,XElement lvStawki)
        {
            string lvVat = string.Empty;

            if (pmType == 0)
            {
                // Slots are read in order and reading stops at the first match, so with A="23" and
                // B="8" a tax of 8 gives "B"; a slot element is read only when all earlier slots
                // failed to match, and a missing one then throws.
                if (string.IsNullOrEmpty(lvVat)) lvVat = Stawka(pmVat, lvStawki.Element("A").Value.Trim(), "A");
                if (string.IsNullOrEmpty(lvVat)) lvVat = Stawka(pmVat, lvStawki.Element("B").Value.Trim(), "B");
                if (string.IsNullOrEmpty(lvVat)) lvVat = Stawka(pmVat, lvStawki.Element("C").Value.Trim(), "C");
                if (string.IsNullOrEmpty(lvVat)) lvVat = Stawka(pmVat, lvStawki.Element("D").Value.Trim(), "D");
                if (string.IsNullOrEmpty(lvVat)) lvVat = Stawka(pmVat, lvStawki.Element("E").Value.Trim(), "E");
                if (string.IsNullOrEmpty(lvVat)) lvVat = Stawka(pmVat, lvStawki.Element("F").Value.Trim(), "F");
                if (string.IsNullOrEmpty(lvVat)) lvVat = Stawka(pmVat, lvStawki.Element("G").Value.Trim(), "G");
            }
            else if (pmType == 1)
            {
                if (string.IsNullOrEmpty(lvVat)) lvVat = Stawka(pmVat, lvStawki.Element("A").Value.Trim(), "0");
                if (string.IsNullOrEmpty(lvVat)) lvVat = Stawka(pmVat, lvStawki.Element("B").Value.Trim(), "1");
                if (string.IsNullOrEmpty(lvVat)) lvVat = Stawka(pmVat, lvStawki.Element("C").Value.Trim(), "2");
                if (string.IsNullOrEmpty(lvVat)) lvVat = Stawka(pmVat, lvStawki.Element("D").Value.Trim(), "3");
                if (string.IsNullOrEmpty(lvVat)) lvVat = Stawka(pmVat, lvStawki.Element("E").Value.Trim(), "4");
                if (string.IsNullOrEmpty(lvVat)) lvVat = Stawka(pmVat, lvStawki.Element("F").Value.Trim(), "5");
                if (string.IsNullOrEmpty(lvVat)) lvVat = Stawka(pmVat, lvStawki.Element("G").Value.Trim(), "6");
            }

            return lvVat;

        }

        /// <summary>
        /// Returns pmPtu when pmVat equals the rate in lvStawkaL, or any of several rates separated
        /// by "|", and an empty string otherwise. Parts that don't parse as decimals are skipped,
        /// so "5|8" matches 5 or 8 and a slot holding only text never matches.
        /// </summary>
        private static string Stawka(decimal pmVat, string lvStawkaL, string pmPtu)
        {
            decimal lvStawkaQ;
            string lvVat = string.Empty;

            // A slot containing "|" is treated as a list, with empty parts from doubled bars
            // dropped; otherwise the whole text is parsed as one rate.
            if (lvStawkaL.IndexOf("|") > -1)
            {
                string[] lvStawi = lvStawkaL.Split(new string[] { "|" }, StringSplitOptions.RemoveEmptyEntries);
                if (lvStawi.Count() > 0)
                {
                    foreach (string lvSta in lvStawi)
                    {
                        if (decimal.TryParse(lvSta, out lvStawkaQ))
                        {
                            // Decimal equality ignores trailing zeros, so 8 and 8.00 compare
                            // equal.
                            if (lvStawkaQ == pmVat)
                            {
                                lvVat = pmPtu;
                            }
                        }
                    }
                }
            }
            else
                if (decimal.TryParse(lvStawkaL, out lvStawkaQ))
            {
                if (lvStawkaQ == pmVat)
                {
                    lvVat = pmPtu;
                }
            }

            return lvVat;
        }

        /// <summary>
        /// Appends to a per-day file named after the short date in the current culture, with "/"
        /// and "\" turned into "_". The file lives in the ApplicationData folder, under a subfolder
        /// named by nazwa. When that subfolder can't be made, the line goes to the ApplicationData
        /// folder itself, after the reason.
        /// </summary>
        public static void LogInfo(string pmText)
        {
            string path = UtilsFiscal.GetExeDir();
            try
            {
                if (!Directory.Exists(path + @"\" + UtilsFiscal.nazwa))
                {
                    Directory.CreateDirectory(path + @"\" + UtilsFiscal.nazwa);
                }
                path = path + @"\" + UtilsFiscal.nazwa;
            }
            catch (Exception exception)
            {
                pmText = exception.Message + " $ " + pmText;
            }
            // The short date of the current culture names the file; slashes and backslashes become
            // underscores so that they don't form folders, while other separators such as dots
            // stay in the name.
            string str = DateTime.Now.Date.ToShortDateString();
            // File.AppendText creates the file on first use each day, and the using block closes
            // it after the line, so every call reopens the file.
            using (StreamWriter writer = File.AppendText(path + @"\" + str.Replace("/", "_").Replace(@"\", "_") + "_log.txt"))
            {
                UtilsFiscal.Log(pmText, writer);
            }
        }

        /// <summary>
        /// Writes one timestamped line to today's activity file from GetPlikDzialania; if creating
        /// the subfolder fails, the reason goes to LogInfo.
        /// </summary>
        public static void LogDzialania(string pmText)
        {
            string path = UtilsFiscal.GetExeDir();
            try
            {
                if (!Directory.Exists(path + @"\" + UtilsFiscal.nazwa))
                {
                    Directory.CreateDirectory(path + @"\" + UtilsFiscal.nazwa);
                }
            }
            catch (Exception exception)
            {
                UtilsFiscal.LogInfo(exception.Message);
            }
            // The activity file always lies under the nazwa subfolder, with no fallback to the
            // bare folder as in LogInfo.
            using (StreamWriter writer = File.AppendText(GetPlikDzialania()))
            {
                UtilsFiscal.Log(pmText, writer);
            }
        }

        /// <summary>
        /// Today's activity file, which LogDzialania writes and WindowDzialania shows: named after
        /// the short date as LogInfo names its log, under nazwa in the ApplicationData folder.
        /// </summary>
        public static string GetPlikDzialania()
        {
            string str = DateTime.Now.Date.ToShortDateString();
            return UtilsFiscal.GetExeDir() + @"\" + UtilsFiscal.nazwa + @"\" + str.Replace("/", "_").Replace(@"\", "_") + "_dzialania.txt";
        }

        /// <summary>
        /// Returns the current user's roaming ApplicationData folder, not the program folder; both
        /// log files are built on it.
        /// </summary>
        public static string GetExeDir()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        }

        /// <summary>
        /// Prefixes each line with DateTime.Now in the current culture's default format, then ": "
        /// and the message.
        /// </summary>
        private static void Log(string logMessage, TextWriter w)
        {
            w.WriteLine("{0}: {1}", DateTime.Now.ToString(), logMessage);
        }

    }

}
