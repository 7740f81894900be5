using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace Produkcja
{
    /// <summary>
    /// Interaction logic for WindowDzialania.xaml
    /// </summary>
    public partial class WindowDzialania : Window
    {
        public WindowDzialania()
        {
            Title = "Ostatnie działania - " + UtilsFiscal.nazwa;
            InitializeComponent();

            Paragraph para = new Paragraph();
            string plik = UtilsFiscal.GetPlikDzialania();
            // Shows today's activity file, which LogDzialania writes, as one paragraph, or a fixed
            // message when nothing was recorded today.
            if (System.IO.File.Exists(plik))
            {
                para.Inlines.Add(System.IO.File.ReadAllText(plik));
            }
            else
            {
                para.Inlines.Add("Brak ostatnich działań");
            }
            FlowDocument doc = new FlowDocument(para);
            FlowDocReader.Document = doc;


            
        }


    }
}
