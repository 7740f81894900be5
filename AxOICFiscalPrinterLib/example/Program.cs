// Example of the AxOICFiscalPrinterLib library: creates the wrapper of the Novitus control,
// subscribes both of its events, raises them through the event sink as the control would, and
// prints the operation text that the handler wrote back.
using System;

namespace AxOICFiscalPrinterLib.Example
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            AxOICFiscalPrinter printer = new AxOICFiscalPrinter();
            printer.OnClick += (sender, e) => Console.WriteLine("OnClick reached the host");
            printer.OnPrintPeriodicalReportProgress += (sender, e) =>
            {
                Console.WriteLine("Progress from the control: " + e.operation);
                e.operation = e.operation + " - przyjęto";
            };

            AxOICFiscalPrinterEventMulticaster control = new AxOICFiscalPrinterEventMulticaster(printer);
            control.OnClick();
            string operation = "Raport okresowy 50%";
            control.OnPrintPeriodicalReportProgress(ref operation);
            Console.WriteLine("Written back to the control: " + operation);
        }
    }
}
