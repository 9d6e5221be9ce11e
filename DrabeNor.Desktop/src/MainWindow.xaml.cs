/*
 * Main window shell whose constructor just loads its XAML layout.
 */
using System.Windows;

namespace DrabeNor.Desktop;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }
}
