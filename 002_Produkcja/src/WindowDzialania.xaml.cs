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
            string plik = UtilsFiscal.GetExeDir() + @"\dzialania.txt";
            // Shows the whole activity file as one paragraph, or a fixed message when the file
            // does not exist.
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
