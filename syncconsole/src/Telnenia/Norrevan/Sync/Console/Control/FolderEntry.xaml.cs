using System.Windows;
using System.Windows.Controls;

namespace Telnenia.Norrevan.Sync.Console.Control
{

    /// <summary>
    /// Lógica interna para FolderEntry.xaml
    /// </summary>
    public partial class FolderEntry : UserControl
    {
        /// <summary>
        /// The export folder: typed in the text box or chosen with the button's folder picker.
        /// </summary>
        public string Text
        {
            get { return TxtFolder.Text; }
            set { TxtFolder.Text = value; }
        }

        public FolderEntry()
        {
            InitializeComponent();
        }

        private void BtnBrowse_OnClick(object sender, RoutedEventArgs e)
        {
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog { SelectedPath = TxtFolder.Text })
            {
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    TxtFolder.Text = dialog.SelectedPath;
            }
        }
    }
}
