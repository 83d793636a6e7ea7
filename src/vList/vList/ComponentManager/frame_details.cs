/*
 * Hosts three child frames for the category, subcategory and component detail pages and shows one
 * of them according to ComponentMgr.activeChoice. On load the page localizes, syncs frame
 * visibility and only then subscribes to localization, active-choice and data-change events; on
 * unload it unsubscribes again. Every refresh path, whether from a project change, a data change
 * or a load, ends in the same visibility switch, fed with the current active choice.
 */
using System;
using System.Windows;
using System.Windows.Controls;


namespace vList.ComponentManager
{
    /// <summary>
    /// Interaction logic for frame_details.xaml
    /// </summary>
    public partial class frame_details : Page
    {
        public frame_details()
        {
            InitializeComponent();
            // Each frame is given its page once, here; later choice changes only toggle Visibility
            // and never reload the frames.
            frameDetailsCategory.Source = new Uri("./frame details Category.xaml", UriKind.Relative);
            frameDetailsSubCategory.Source = new Uri("./frame details SubCategory.xaml", UriKind.Relative);
            frameDetailsComponent.Source = new Uri("./frame details Component.xaml", UriKind.Relative);
        }

        /// <summary>
        /// A "close" action refreshes nothing; any other action re-localizes and re-syncs
        /// visibility, whatever bInitial and bNewProject hold.
        /// </summary>
        private void FileManager_projectChangedEvent(bool bInitial, bool bNewProject, string action)
        {
            switch (action)
            {
                case "close":
                    {
                        return;
                    }
                default:
                    {
                        localize();
                        bindControls();
                        break;
                    }
            }
            return;
        }
        private void eventsOff()
        {
            ZenbeRel.res.localizationEvent -= localize;
            ComponentMgr.activeChoiceChangedEvent -= ComponentMgr_activeChoiceChangedEvent;
            vListData.Update.propertyChangedEvent -= Update_propertyChangedEvent;
        }

        private void eventsOn()
        {
            // Detaching first keeps a repeated Loaded from attaching each handler twice; removing
            // a handler that isn't attached does nothing.
            eventsOff();

            ZenbeRel.res.localizationEvent += localize;
            ComponentMgr.activeChoiceChangedEvent += ComponentMgr_activeChoiceChangedEvent;
            vListData.Update.propertyChangedEvent += Update_propertyChangedEvent;
        }

        /// <summary>
        /// The table, column and value are ignored, so any property change re-syncs the visible
        /// frame.
        /// </summary>
        private void Update_propertyChangedEvent(string tableName, string columnName, object newValue)
        {
            bindControls();
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            localize();
            bindControls();
            // Subscribing after the first bind means the initial sync doesn't depend on an event
            // arriving.
            eventsOn();
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            eventsOff();
        }

        /// <summary>
        /// There is nothing to translate here; the optional string parameter lets the method serve
        /// as a localizationEvent handler.
        /// </summary>
        public void localize(string name = "")
        {
        }

        private void bindControls()
        {
            // Replays the current choice through the change handler so both paths set visibility
            // the same way.
            ComponentMgr_activeChoiceChangedEvent(ComponentMgr.activeChoice);
        }

        private void ComponentMgr_activeChoiceChangedEvent(ComponentMgr.ActiveChoice activeChoice)
        {
            // Any choice other than these three leaves the frames' visibility as it was.
            switch (activeChoice)
            {
                case ComponentMgr.ActiveChoice.Category:
                    {
                        frameDetailsCategory.Visibility = Visibility.Visible;
                        frameDetailsSubCategory.Visibility = Visibility.Collapsed;
                        frameDetailsComponent.Visibility = Visibility.Collapsed;
                        break;
                    }
                case ComponentMgr.ActiveChoice.CategoryMember:
                    {
                        frameDetailsCategory.Visibility = Visibility.Collapsed;
                        frameDetailsSubCategory.Visibility = Visibility.Visible;
                        frameDetailsComponent.Visibility = Visibility.Collapsed;
                        break;
                    }
                case ComponentMgr.ActiveChoice.Component:
                    {
                        frameDetailsCategory.Visibility = Visibility.Collapsed;
                        frameDetailsSubCategory.Visibility = Visibility.Collapsed;
                        frameDetailsComponent.Visibility = Visibility.Visible;
                        break;
                    }
            }
            return;
        }
    }
}
