/*
 * Shows the shared main view model by binding it as the data context.
 */
using System.Windows.Controls;

namespace ZentaVan
{
    public partial class uc1_Info : UserControl
    {

        public uc1_Info()
        {
            this.InitializeComponent();
            this.DataContext = App.AppData.ViewModelMain;
        }

    }
}
