using System.Windows.Controls;

namespace LoadingControl.Control
{

    /// <summary>
    /// Lógica interna para LoadingAnimation.xaml
    /// </summary>
    public partial class LoadingAnimation : UserControl
    {
        /// <summary>
        /// The storyboard starts on Loaded, so the animation runs once this control enters a loaded
        /// tree.
        /// </summary>
        public LoadingAnimation()
        {
            InitializeComponent();


        }

    }
}
