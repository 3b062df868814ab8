using System.Windows;

namespace MarkupDesk;

public partial class UpdateSettingsWindow : Window
{
    public UpdateSettingsWindow()
    {
        InitializeComponent();
        throw new NotImplementedException();
    }
}
