/*
 * Intro page of the wizard. It sets the wizard window's width when built, attaches the Next button
 * and localization handlers while loaded, and moves to the agent-selection page when Next is
 * clicked.
 */
using CleanAgentAssistant.helpers;
using System;
using System.Windows;
using System.Windows.Controls;
using Zenvizo;
using static ZenbeRel.res;
using static xWizard.xWizardFrame;
using static xDesignManagerData.table;
using ZenbeRel;
using ControlLib;
using Autodesk.Revit.DB;
using static ControlLib.ActionButton;
using BelsaVia;
using System.Windows.Controls.Primitives;

namespace xWizard
{
    /// <summary>
    /// Interaction logic for Page01_Intro.xaml
    /// </summary>
    public partial class Page01_Intro : Page
    {

        //********************   CONSTRUCTOR ********************//
        public Page01_Intro()
        {
            InitializeComponent();
            // The shared wizard window must already exist when this page is constructed.
            DalsaVia.appInfo.CAAWizardWindow.Width = 400;
        }


        public void Page_Loaded(object sender, RoutedEventArgs e)
        {
            localize();
            eventsOn();

        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            eventsOff();
        }

        private void eventsOn()
        {
            // Detaching first stops a repeated Loaded from adding the handlers twice, which would
            // make one click navigate twice.
            eventsOff();
            btnNext.Click += BtnNext_Click;
            res.localizationEvent += localize;

        }

        private void eventsOff()
        {
            btnNext.Click -= BtnNext_Click;
            // Removing the handler from the static localization event lets the unloaded page be
            // collected and stops it from relabelling off screen.
            res.localizationEvent -= localize;

        }


        public void BtnNext_Click(object sender, EventArgs e)
        {

            btnNext.Selected = false;

            // Resolves to xWizardFrame's goToPage through the static import, not the docked
            // panel's method.
            goToPage(eWizardPage.Page05_SelectAgent, false);

        }



        public void localize(string name = "")
        {
            btnNext.Text = Str("Start");

        }




    }


}
