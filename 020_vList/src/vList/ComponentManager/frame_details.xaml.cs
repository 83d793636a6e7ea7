/*
 * Hosts three child frames for category, sub-category and component detail pages, and makes one of
 * them visible for each of the three ComponentMgr choices. The constructor points each frame at
 * its page. Page_Loaded localizes, applies the current choice through bindControls and then
 * subscribes to the localization, choice-change and data property-change events. Page_Unloaded
 * detaches them again. Visibility follows ComponentMgr.activeChoice and is held in no field of
 * this page, so every refresh simply reapplies that value.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using vList.models;
using vList.Properties;
using vList.controls.DialogControls;
using vList.controls;
using vList.helpers;

using vListData;
using Zenvizo;
using vListRevit;
using vList.RevitCmdNameSpace;
using Autodesk.Revit.DB;

namespace vList.ComponentManager {
    /// <summary>
    /// Interaction logic for frame_details.xaml
    /// </summary>
    public partial class frame_details : Page {
        public frame_details() {
            InitializeComponent();

            // Relative URIs are resolved against this page's own location, so these page files
            // must stay beside it.
            frameDetailsCategory.Source = new Uri(@"./frame details Category.xaml", UriKind.Relative);

            frameDetailsSubCategory.Source = new Uri(@"./frame details SubCategory.xaml", UriKind.Relative);

            frameDetailsComponent.Source = new Uri(@"./frame details Component.xaml", UriKind.Relative);
            return;
        }

        #region mainprog
        /// <summary>
        /// A "close" action is ignored so nothing is re-bound while a project shuts down. Any other
        /// action re-localizes and reapplies the active choice, and only the action string is
        /// consulted.
        /// </summary>
        private void FileManager_projectChangedEvent(bool bInitial, bool bNewProject, string action) {
            if (action == "close") return;
            localize();
            bindControls();
            return;
        }
        #endregion

        #region methods

        private void eventsOff() {
            ZenbeRel.res.localizationEvent -= localize;
            ComponentMgr.activeChoiceChangedEvent -= ComponentMgr_activeChoiceChangedEvent;
            vListData.Update.propertyChangedEvent -= Update_propertyChangedEvent;
            return;
        }

        private void eventsOn() {
            // Removing first keeps repeated Loaded events from adding a handler twice, because
            // removing a handler that was never added does nothing.
            eventsOff();
            ZenbeRel.res.localizationEvent += localize;
            ComponentMgr.activeChoiceChangedEvent += ComponentMgr_activeChoiceChangedEvent;
            vListData.Update.propertyChangedEvent += Update_propertyChangedEvent;
            return;
        }

        /// <summary>
        /// The table, column and value are ignored, so any data change anywhere just reapplies the
        /// current frame visibility.
        /// </summary>
        private void Update_propertyChangedEvent(string tableName, string columnName, object newValue) {
            bindControls();
            return;
        }

        private void Page_Loaded(object sender, RoutedEventArgs e) {
            localize();
            bindControls();
            eventsOn();
            return;
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e) {
            // Detaching keeps these shared events from reaching the page after it has left the
            // visual tree.
            eventsOff();
            return;
        }

        public void localize(string name = "") {
            return;
        }

        private void bindControls() {
            // This feeds the current choice through the same handler used for change
            // notifications, so the initial state and later changes take one code path.
            ComponentMgr_activeChoiceChangedEvent(ComponentMgr.activeChoice);
        }

        /// <summary>
        /// For example, CategoryMember shows only the sub-category frame and collapses the other
        /// two, so they take no layout space. A value outside these three cases leaves visibility
        /// as it was.
        /// </summary>
        private void ComponentMgr_activeChoiceChangedEvent(ComponentMgr.ActiveChoice activeChoice) {
            switch (activeChoice) {
                case ComponentMgr.ActiveChoice.Category:
                    this.frameDetailsCategory.Visibility = Visibility.Visible;
                    this.frameDetailsSubCategory.Visibility = Visibility.Collapsed;
                    this.frameDetailsComponent.Visibility = Visibility.Collapsed;
                    break;
                case ComponentMgr.ActiveChoice.CategoryMember:
                    this.frameDetailsCategory.Visibility = Visibility.Collapsed;
                    this.frameDetailsSubCategory.Visibility = Visibility.Visible;
                    this.frameDetailsComponent.Visibility = Visibility.Collapsed;
                    break;
                case ComponentMgr.ActiveChoice.Component:
                    this.frameDetailsCategory.Visibility = Visibility.Collapsed;
                    this.frameDetailsSubCategory.Visibility = Visibility.Collapsed;
                    this.frameDetailsComponent.Visibility = Visibility.Visible;
                    break;
            }
        }
        #endregion
    }
}
