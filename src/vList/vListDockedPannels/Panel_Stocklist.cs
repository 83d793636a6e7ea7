/*
 * Docked stock list page that hosts the create-lines frame. The frame source is assigned on Loaded
 * rather than in the constructor, so the nested page starts loading only once this page is loaded.
 */
using Autodesk.Revit.DB;
using System;
using System.Windows;
using System.Windows.Controls;
using RevitCmdNameSpace;
using configNameSpace;
using ZenbeRel;
using static RevitTraceInterface.traceMap;
using vListWizard;
using static RevitTraceInterface.Interface;
using RevitTraceInterface;
using vList.helpers;
using vListData;
using ControlLib;
using DalsaVia;
using BelsaVia;
using vList;


namespace vListDockedPannels {
    /// <summary>
    /// Interaction logic for Panel_Stocklist.xaml
    /// </summary>
    public partial class Panel_Stocklist : Page {
        public Panel_Stocklist(object pipeLine) {
            InitializeComponent();
        }
        //***************************************************************
        private void Window_Loaded(object sender, RoutedEventArgs e) {
            frameCreateLines.Source = new Uri("../../frames/frame createLines.xaml", UriKind.Relative);
        }
    }
}
