using System.Windows.Controls;

namespace LoadingControl.Control
{

    /// <summary>
    /// Lógica interna para Block.xaml
    /// </summary>
    public partial class Block : UserControl
    {
        /// <summary>
        /// Block is a single cell of the loading animation; LoadingAnimation places eighteen of
        /// them on its canvas.
        /// </summary>
        public Block()
        {
            InitializeComponent();
        }
    }
}
