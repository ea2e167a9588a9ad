using System.Windows.Controls;

namespace priveRia.UserControls
{
    /// <summary>
    /// A small spinning ring shown in the window's footer.
    /// </summary>
    public partial class CircularProgressBar : UserControl
    {
        public CircularProgressBar()
        {
            InitializeComponent();
        }
    }
}
