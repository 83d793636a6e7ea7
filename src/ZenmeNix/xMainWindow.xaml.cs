/*
 * Hosts the setup pages in a frame that starts on xWelcome, exposes the most recently built window
 * through a static field, and re-applies the localized title whenever the language changes.
 */
using System.Windows;

namespace ZenmeNix
{
    /// <summary>
    /// Interaction logic for xMainWindow.xaml
    /// </summary>
    public partial class xMainWindow : Window
    {
        public static  Window mainWindow;

        public xMainWindow()
        {
            InitializeComponent();
            _mainFrame.Navigate(new xWelcome());
       
            mainWindow = this;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            ZenbeRel.res.localizationEventDelegate onLanguage = (language) =>
            {
                applyText();
            };
            // Unsubscribing on Closed keeps the static event from holding on to a closed window
            // and updating its title.
            ZenbeRel.res.localizationEvent += onLanguage;
            this.Closed += (s, a) =>
            {
                ZenbeRel.res.localizationEvent -= onLanguage;
            };
            applyText();
        }

        private void applyText()
        {
            Title = ZenbeRel.res.Str("Zenmenix for Revit and Desktop");
        }
    }
}
