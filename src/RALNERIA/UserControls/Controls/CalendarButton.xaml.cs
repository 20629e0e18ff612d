using System.Windows;
using System.Windows.Controls;

namespace RALNERIA.UserControls.Controls
{
    /// <summary>
    /// Pulsante che apre il calendario di un periodo
    /// </summary>
    public partial class CalendarButton : UserControl
    {
        public CalendarButton()
        {
            InitializeComponent();
        }
    }
}
