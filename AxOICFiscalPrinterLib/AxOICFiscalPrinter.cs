/*
 * Hosts an ActiveX control in Windows Forms and passes its events on to .NET subscribers.
 * CreateSink builds an AxOICFiscalPrinterEventMulticaster around this wrapper and connects it to
 * the control's IOICFiscalPrinterEvents connection point. The multicaster then calls the internal
 * Raise methods, which invoke the public events. DetachSink drops that connection.
 */
namespace AxOICFiscalPrinterLib {
    /// <summary>
    /// ActiveX wrapper of the Novitus printer control: the control's events reach the host through
    /// AxOICFiscalPrinterEventMulticaster. The control's CLSID is not known here; ControlClsid is a
    /// placeholder, to be replaced with the CLSID of the installed control.
    /// </summary>
    [System.Windows.Forms.AxHost.ClsidAttribute(AxOICFiscalPrinter.ControlClsid)]
    [System.ComponentModel.DesignTimeVisibleAttribute(true)]
    public class AxOICFiscalPrinter : System.Windows.Forms.AxHost {
        public const string ControlClsid = "{00000000-0000-0000-0000-000000000000}";
        private AxOICFiscalPrinterEventMulticaster eventMulticaster;
        private System.Windows.Forms.AxHost.ConnectionPointCookie cookie;
        public AxOICFiscalPrinter() :
                base(ControlClsid) {
        }
        public new event System.EventHandler OnClick;
        public event IOICFiscalPrinterEvents_OnPrintPeriodicalReportProgressEventHandler OnPrintPeriodicalReportProgress;
        protected override void CreateSink() {
            try {
                this.eventMulticaster = new AxOICFiscalPrinterEventMulticaster(this);
                // DetachSink needs this cookie to disconnect later. Any failure here is swallowed,
                // which leaves the events unconnected and cookie null.
                this.cookie = new System.Windows.Forms.AxHost.ConnectionPointCookie(this.GetOcx(), this.eventMulticaster, typeof(OICFiscalPrinterLib.IOICFiscalPrinterEvents));
            }
            catch (System.Exception) {
            }
        }
        protected override void DetachSink() {
            try {
                // If CreateSink failed, cookie is null, and the exception that follows is
                // swallowed too.
                this.cookie.Disconnect();
            }
            catch (System.Exception) {
            }
        }
        internal void RaiseOnOnClick(object sender, System.EventArgs e) {
            // With no subscriber, the control's click is dropped silently.
            if ((this.OnClick != null)) {
                this.OnClick(sender, e);
            }
        }
        internal void RaiseOnOnPrintPeriodicalReportProgress(object sender, IOICFiscalPrinterEvents_OnPrintPeriodicalReportProgressEvent e) {
            if ((this.OnPrintPeriodicalReportProgress != null)) {
                this.OnPrintPeriodicalReportProgress(sender, e);
            }
        }
    }
}
