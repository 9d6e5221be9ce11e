/*
 * Code-behind for the configuration view, which only loads its XAML layout.
 */
using System.Windows.Controls;

namespace DrabeNor.Desktop;

public partial class ClawConfigurationView : UserControl
{
    public ClawConfigurationView() => InitializeComponent();
}
