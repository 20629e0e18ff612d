/*
 * WPF user control code-behind; construction only loads its XAML-defined content.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using RALNERIA;

namespace RALNERIA.UserControls.Controls
{
    public partial class ProgressBar : UserControl
    {
        public ProgressBar()
        {
            // Builds the elements declared in the paired XAML markup.
            InitializeComponent();
        }
	}
}
