// Stand-in for the Novitus printer control's interop library (OICFiscalPrinterLib), which can't be
// had here: only the types and members that UtilsFiscal and AxOICFiscalPrinterLib call. Instead of
// driving a printer it writes what it receives, as the printer's paper would show it, to the text
// file OICFiscalPrinterClass.PaperFile. On Windows the maker's interop library takes its place.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace OICFiscalPrinterLib
{
    public interface IOICFiscalPrinterEvents
    {
        void OnClick();
        void OnPrintPeriodicalReportProgress(ref string operation);
    }

    public enum OICFPDiscountType
    {
        OICFP_DCT_PRSNTG
    }

    public interface OICFPInvoiceItem
    {
        string Name { get; set; }
        string Description { get; set; }
        double Quantity { get; set; }
        string QuantityUnit { get; set; }
        string TaxRate { get; set; }
        double Price { get; set; }
        double Value { get; set; }
    }

    public class OICFPInvoiceItemClass : OICFPInvoiceItem
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public double Quantity { get; set; }
        public string QuantityUnit { get; set; }
        public string TaxRate { get; set; }
        public double Price { get; set; }
        public double Value { get; set; }
    }

    public interface OICFPInvoiceCloseParameters
    {
        double Cash { get; set; }
        double Total { get; set; }
        List<string> FooterLines { get; }
    }

    public class OICFPInvoiceCloseParametersClass : OICFPInvoiceCloseParameters
    {
        public double Cash { get; set; }
        public double Total { get; set; }
        public List<string> FooterLines { get; } = new List<string>();
    }

    public class OICFPInvoiceOpenParameters
    {
        public int PrintFlags { get; set; }
        public int AdditionalCopyCount { get; set; }
        public string InvoiceNumber { get; set; }
        public string PaymentForm { get; set; }
        public string BuyerTaxPayerID { get; set; }
        public string BuyerName { get; set; }
        public List<string> BuyerData { get; } = new List<string>();
        public string PaymentTimeLimit { get; set; }
        public int SummaryFlags { get; set; }
        public DateTime SaleDate { get; set; } = DateTime.Today;
    }

    public class OICFPReceiptAmounts
    {
        internal readonly List<string> Lines = new List<string>();

        public void Add(int paymentType, string label, decimal amount, string description)
        {
            Lines.Add(paymentType.ToString() + " " + label + OICFiscalPrinterClass.Money(amount) + " " + description);
        }
    }

    public class OICFPReceiptSummary
    {
        public OICFPReceiptAmounts Amounts { get; } = new OICFPReceiptAmounts();
        public string SystemNumber { get; set; }
    }

    public class OICFiscalPrinterClass
    {
        /// <summary>The text file that stands for the printer's paper.</summary>
        public static string PaperFile = "novitus_paper.txt";

        public string PrinterDriver { get; set; } = "";
        public string PortName { get; set; } = "";
        public int Timeout { get; set; } = 5000;
        public string LastErrorMessage { get; private set; } = "";
        public string LastNativeErrorMessage { get; private set; } = "";

        private static void Print(string line)
        {
            File.AppendAllText(PaperFile, line + Environment.NewLine);
        }

        internal static string Money(decimal value)
        {
            return value.ToString("0.00##", CultureInfo.InvariantCulture);
        }

        private static string Number(double value)
        {
            return value.ToString("0.###", CultureInfo.InvariantCulture);
        }

        public void Open()
        {
            Print("Open: driver " + PrinterDriver + ", port " + PortName);
        }

        public void Close()
        {
            Print("Close");
        }

        public bool RefreshPrinterInfo()
        {
            return true;
        }

        public void AbortReceipt()
        {
            Print("AbortReceipt");
        }

        public void OpenReceipt()
        {
            Print("OpenReceipt");
        }

        public void ReceiptItem(string name, string taxRate, decimal price, double quantity, string description, decimal value)
        {
            Print("ReceiptItem: " + name + " | " + taxRate + " | " + Money(price) + " x " + Number(quantity) + " = " + Money(value));
        }

        public void ReceiptItemEx(string name, string taxRate, decimal price, double quantity, string description, decimal value, decimal discount, OICFPDiscountType discountType)
        {
            Print("ReceiptItem: " + name + " | " + taxRate + " | " + Money(price) + " x " + Number(quantity) + " = " + Money(value) + " | rabat " + Money(discount) + " " + discountType);
        }

        public OICFPReceiptSummary CreateReceiptSummary()
        {
            return new OICFPReceiptSummary();
        }

        public bool CloseReceiptEx2(OICFPReceiptSummary summary)
        {
            foreach (string line in summary.Amounts.Lines)
            {
                Print("Amount: " + line);
            }
            Print("SystemNumber: " + summary.SystemNumber);
            Print("CloseReceipt");
            return true;
        }

        public OICFPInvoiceOpenParameters CreateInvoiceOpenParameters()
        {
            return new OICFPInvoiceOpenParameters();
        }

        public bool InvoiceOpen(OICFPInvoiceOpenParameters parameters)
        {
            Print("InvoiceOpen: " + parameters.InvoiceNumber + " | " + parameters.BuyerName + " | NIP " + parameters.BuyerTaxPayerID + " | " + string.Join(", ", parameters.BuyerData) + " | " + parameters.PaymentForm + " | " + parameters.PaymentTimeLimit);
            return true;
        }

        public OICFPInvoiceItem CreateInvoiceItem()
        {
            return new OICFPInvoiceItemClass();
        }

        public bool InvoicePrintItem(OICFPInvoiceItem item)
        {
            Print("InvoiceItem: " + item.Name + " | " + item.TaxRate + " | " + Money((decimal)item.Price) + " x " + Number(item.Quantity) + " " + item.QuantityUnit + " = " + Money((decimal)item.Value));
            return true;
        }

        public OICFPInvoiceCloseParameters CreateInvoiceCloseParameters()
        {
            return new OICFPInvoiceCloseParametersClass();
        }

        public bool InvoiceClose(OICFPInvoiceCloseParameters parameters)
        {
            foreach (string line in parameters.FooterLines)
            {
                Print("Footer: " + line);
            }
            Print("InvoiceClose: Total " + Money((decimal)parameters.Total) + ", Cash " + Money((decimal)parameters.Cash));
            return true;
        }

        public void InvoiceCancel()
        {
            Print("InvoiceCancel");
        }
    }
}
