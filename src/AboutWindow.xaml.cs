using System.Windows;

namespace MarkupDesk;

public partial class AboutWindow : Window
{
    public AboutWindow()
    {
        InitializeComponent();
        throw new NotImplementedException();
    }
}
