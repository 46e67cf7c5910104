using System.Windows;
using System.Windows.Controls;

/// <summary>
/// Barra de progresso que mostra Text centralizado sobre a barra.
/// </summary>
public partial class CustomProgressBar : ProgressBar
{
    public static readonly DependencyProperty TextProperty =
        DependencyProperty.Register("Text", typeof(string), typeof(CustomProgressBar), new PropertyMetadata(""));

    /// <summary>
    /// Texto mostrado sobre a barra, como "3/10".
    /// </summary>
    public string Text
    {
        get { return (string)GetValue(TextProperty); }
        set { SetValue(TextProperty, value); }
    }

    public CustomProgressBar()
    {
        InitializeComponent();
    }
}
