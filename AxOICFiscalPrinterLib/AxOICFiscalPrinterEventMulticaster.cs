namespace AxOICFiscalPrinterLib {
    /// <summary>
    /// Carries the operation string of a report-progress event, and a handler may overwrite the
    /// public field to change the value passed back.
    /// </summary>
    public class IOICFiscalPrinterEvents_OnPrintPeriodicalReportProgressEvent {
        public string operation;
        public IOICFiscalPrinterEvents_OnPrintPeriodicalReportProgressEvent(string operation) {
            this.operation = operation;
        }
    }
    /// <summary>
    /// Implements the printer library's event interface and forwards each callback to the parent
    /// control's raise methods, with the parent as sender.
    /// </summary>
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
    public class AxOICFiscalPrinterEventMulticaster : OICFiscalPrinterLib.IOICFiscalPrinterEvents {
        private AxOICFiscalPrinter parent;
        public AxOICFiscalPrinterEventMulticaster(AxOICFiscalPrinter parent) {
            this.parent = parent;
        }
        public virtual void OnClick() {
            // No data comes with a click, so empty event args are passed on.
            System.EventArgs e = new System.EventArgs();
            parent.RaiseOnOnClick(parent, e);
        }
        public virtual void OnPrintPeriodicalReportProgress(ref string operation) {
            IOICFiscalPrinterEvents_OnPrintPeriodicalReportProgressEvent e = new IOICFiscalPrinterEvents_OnPrintPeriodicalReportProgressEvent(operation);
            parent.RaiseOnOnPrintPeriodicalReportProgress(parent, e);
            // Copies the field back after the handlers run, so a handler's change to e.operation
            // reaches the caller through the ref parameter.
            operation = e.operation;
        }
    }
    public delegate void IOICFiscalPrinterEvents_OnPrintPeriodicalReportProgressEventHandler(object sender, IOICFiscalPrinterEvents_OnPrintPeriodicalReportProgressEvent e);
}
