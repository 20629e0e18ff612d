using System.Windows;
using System.Windows.Controls;

namespace RALNERIA.UserControls.Controls
{
    /// <summary>
    /// БИЗНЕС ОБЪЕКТ: Кнопка "УДАЛИТЬ" 
    /// </summary>
    public partial class DeleteButton : UserControl
    {
        public DeleteButton()
        {
            // Loads the XAML markup; until then the ButtonDelete field is null.
            InitializeComponent();
        }
    }
}
