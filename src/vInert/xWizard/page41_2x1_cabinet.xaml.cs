using System.Windows.Controls;

namespace xWizard
{
    public partial class Page41_2x1_Cabinet : Page
    {
    }
}
