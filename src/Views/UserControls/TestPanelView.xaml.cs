/*
 * User control whose constructor only loads its XAML and sets no DataContext.
 */
using System.Windows.Controls;

namespace ZALVOLIX.Views.UserControls;

public partial class TestPanelView : UserControl
{
    public TestPanelView()
    {
        InitializeComponent();
    }
}
