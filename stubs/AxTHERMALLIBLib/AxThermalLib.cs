// Stand-in for the THERMAL printer's ActiveX control (AxTHERMALLIBLib), which can't be had here:
// only the members that UtilsFiscal calls. Instead of driving a printer it writes what it
// receives, as the printer's paper would show it, to the text file AxThermalLib.PaperFile, and
// answers its status query with ONL=1 only while its port is open. On Windows the maker's
// control takes its place.
using System;
using System.IO;

namespace AxTHERMALLIBLib
{
    public class AxThermalLib : IDisposable
    {
        /// <summary>The text file that stands for the printer's paper.</summary>
        public static string PaperFile = "thermal_paper.txt";

        private bool portOpen;

        private static int Print(string line)
        {
            File.AppendAllText(PaperFile, line + Environment.NewLine);
            return 0;
        }

        public void CreateControl()
        {
        }

        public void Dispose()
        {
        }

        public int THLOpenPortEx(bool exclusive, string port, int speed)
        {
            portOpen = true;
            return Print("THLOpenPortEx: " + port + ", " + speed.ToString());
        }

        public int THLClosePort()
        {
            portOpen = false;
            return Print("THLClosePort");
        }

        public string THLSendDLE()
        {
            return portOpen ? "ONL=1" : "ONL=0";
        }

        public int THLSendBel()
        {
            return Print("THLSendBel");
        }

        public string LBIDRQ()
        {
            return "THERMAL";
        }

        public int LBDAYREP(int mode, int flags, string cashier, string till)
        {
            return Print("LBDAYREP: " + mode.ToString() + ", " + flags.ToString());
        }

        public int LBTREXITCAN(int mode, string cashier, string till, string text)
        {
            return Print("LBTREXITCAN");
        }

        public int LBTRSHDR(short lines, int mode, string line1, string line2, string line3)
        {
            return Print("LBTRSHDR: " + lines.ToString());
        }

        public int LBTRSLN(short lineNumber, int discountMode, int discountKind, string name, string quantity, string taxRate, string price, string value, string discount, string description)
        {
            return Print("LBTRSLN: " + lineNumber.ToString() + " | " + name + " | " + quantity + " | " + taxRate + " | " + price + " | " + value + " | " + discount);
        }

        public int LBTREXIT(int mode, short footerMode, int discountMode, string code, string line1, string line2, string line3, string total, string payment, string discount)
        {
            return Print("LBTREXIT: " + footerMode.ToString() + " | " + line1 + " | " + line2 + " | " + total + " | " + payment);
        }
    }
}
