/*
 * A startup view that only loads its XAML markup.
 */
using System.Windows.Controls;

namespace SolleRia.Windows.Views;

public partial class SplashView : UserControl
{
    public SplashView() => InitializeComponent();
}
