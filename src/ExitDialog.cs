/*
 * A WPF window whose constructor only loads its markup-defined layout.
 */
using System.Windows;

namespace ObtaRix.Desktop
{
    public partial class ExitDialog : System.Windows.Window
    {
        public ExitDialog()
        {
            InitializeComponent();
        }
    }
}
