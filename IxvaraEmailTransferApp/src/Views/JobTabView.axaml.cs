using Avalonia.Controls;

namespace Ixvara.EmailTransfer.App.Views;

public partial class JobTabView : UserControl
{
    public JobTabView()
    {
        // Builds the controls from the XAML. The DataContext is set by whoever hosts the view.
        InitializeComponent();
    }
}
