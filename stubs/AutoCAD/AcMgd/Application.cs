// Stand-in for AutoCAD's Autodesk.AutoCAD.ApplicationServices.Application (the full product's
// application object): the same documents, variables and events as Core.Application, plus the
// status bar.
using System;
using Autodesk.AutoCAD.Windows;
using CoreApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public static class Application
    {
        public static DocumentCollection DocumentManager => CoreApp.DocumentManager;
        public static Version Version => CoreApp.Version;
        public static Windows.Window MainWindow => CoreApp.MainWindow;
        public static object Preferences => CoreApp.Preferences;
        public static StatusBar StatusBar { get; } = new StatusBar();

        public static event EventHandler Idle
        {
            add => CoreApp.Idle += value;
            remove => CoreApp.Idle -= value;
        }

        public static event SystemVariableChangedEventHandler SystemVariableChanged
        {
            add => CoreApp.SystemVariableChanged += value;
            remove => CoreApp.SystemVariableChanged -= value;
        }

        public static object GetSystemVariable(string name) => CoreApp.GetSystemVariable(name);
        public static void SetSystemVariable(string name, object value) => CoreApp.SetSystemVariable(name, value);
        public static bool? ShowModalWindow(System.Windows.Window formToShow) => CoreApp.ShowModalWindow(formToShow);
        public static bool? ShowModalWindow(IntPtr owner, System.Windows.Window formToShow) => CoreApp.ShowModalWindow(owner, formToShow);
        public static bool? ShowModalWindow(IntPtr owner, System.Windows.Window formToShow, bool persistSizeAndPosition) => CoreApp.ShowModalWindow(owner, formToShow, persistSizeAndPosition);
        public static void ShowModelessWindow(System.Windows.Window formToShow) => CoreApp.ShowModelessWindow(formToShow);
        public static void ShowModelessWindow(IntPtr owner, System.Windows.Window formToShow) => CoreApp.ShowModelessWindow(owner, formToShow);
        public static void ShowModelessWindow(IntPtr owner, System.Windows.Window formToShow, bool persistSizeAndPosition) => CoreApp.ShowModelessWindow(owner, formToShow, persistSizeAndPosition);
        public static System.Windows.Forms.DialogResult ShowModalDialog(System.Windows.Forms.Form formToShow) => formToShow.ShowDialog();
        public static void ShowAlertDialog(string message) => CoreApp.ShowAlertDialog(message);
        public static void UpdateScreen() => CoreApp.UpdateScreen();
        public static void Quit() => CoreApp.Quit();
    }
}
