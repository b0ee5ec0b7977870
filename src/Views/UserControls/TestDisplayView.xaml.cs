/*
 * User control whose constructor only loads its XAML and sets no DataContext itself.
 */
namespace ZALVOLIX.Views.UserControls;

public partial class TestDisplayView
{
    public TestDisplayView() => InitializeComponent();
}
