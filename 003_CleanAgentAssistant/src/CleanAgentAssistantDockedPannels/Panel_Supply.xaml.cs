/*
 * Code-behind for a WPF page whose constructor only builds the content declared in its XAML; it
 * adds no handlers or state of its own.
 */
namespace CleanAgentAssistantDockedPannels
{
    using CleanAgentAssistant.extensionData;
    using CleanAgentAssistant.Revit;
    using System.Security.Cryptography;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Forms;
    using BelsaVia;
    using xDesignManagerData;
    using static CleanAgentAssistant.extensionData.extensionCAA;
    using static configNameSpace.configCAA;
    using static xDesignManagerData.Commodity;

    /// <summary>
    /// Interaction logic for Panel_Supply.xaml
    /// </summary>
    public partial class Panel_Supply : System.Windows.Controls.Page
    {
        public Panel_Supply()
        {
            // Loads the XAML markup and creates its named elements.
            InitializeComponent();
        }
    }
}
