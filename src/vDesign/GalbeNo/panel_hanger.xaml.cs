/*
 * A WPF page that hosts two frames, one listing hangers and one holding hanger options. On every
 * Loaded it re-attaches its handlers and navigates both frames; on Unloaded it detaches them. The
 * "?Revit" query on the selection frame's URI tells that page it runs inside Revit. Its
 * SizeChanged and localize handlers do nothing.
 */
using System;
using System.Windows.Controls;

namespace GalbeNo
{
    public partial class Panel_Hanger : Page
    {
        public Panel_Hanger()
        {
            this.InitializeComponent();
            localize();
        }

        void Page_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            eventsOn();
            load();
        }

        void Page_Unloaded(object sender, System.Windows.RoutedEventArgs e)
        {
            eventsOff();
        }

        void eventsOn()
        {
            // Detaching first means repeated Loaded events leave only one subscription of each
            // handler.
            eventsOff();
            ZenbeRel.res.localizationEvent += localize;
            
            this.SizeChanged += Panel_Hanger_SizeChanged;
        }

        void eventsOff()
        {
            ZenbeRel.res.localizationEvent -= localize;
            this.SizeChanged -= Panel_Hanger_SizeChanged;
        }

        void load()
        {            
            // The query string is read by the selection page, which checks its navigation source
            // for "?Revit".
            frameHangerContent.Source = new Uri("frames/frame hangerSelect.xaml?Revit", UriKind.Relative);
            frameHangerOptions.Source = new Uri("frames/frame hangerOptions.xaml", UriKind.Relative);
        }


        private void Panel_Hanger_SizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
        {
        }

        void localize(string name= "")
        {
        }
    }
}
