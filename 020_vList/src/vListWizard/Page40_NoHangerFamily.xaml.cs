/*
 * FamilyType carries a family name, a type name and an optional DataTable into the page that asks
 * the user to map a hanger kit to that family and type pair. The page constructor reads the two
 * names and marks the outcome as cancelled. On load it sets the texts, attaches handlers and binds
 * to itself so that HangerSubCat feeds the subcategory list. Choosing a subcategory refills the
 * kit list. OK stores the mapping through table.mappings.insert and closes the window. The static
 * isCanceled and selectedHangerKitGid fields let the caller read the outcome after the window is
 * gone.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using DalsaVia;
using ZenbeRel;
using vListData;
using vListReports;

namespace vListWizard
{
    public class FamilyType
    {
        public FamilyType(string familyName, string typeName, DataTable hangerKitsGids = null)
        {
            this.familyName = familyName;
            this.typeName = typeName;
            hangerKitGids = hangerKitsGids;
        }

        public string familyName { get; set; }
        public string typeName { get; set; }
        public DataTable hangerKitGids { get; set; }
    }
    /// <summary>
    /// Interaction logic for Page40_NoHangerFamily.xaml
    /// </summary>
    public partial class Page40_NoHangerFamily : Page
    {
        private readonly string familyName;
        private readonly string typeName;
        public static bool isCanceled;
        public static string selectedHangerKitGid = "";

        public Dictionary<string, string> HangerSubCat =>
            table.subCategory.getHangerSubCat();

        public Page40_NoHangerFamily(object obj)
        {
            // The argument must be a FamilyType, because the `as` cast yields null for anything
            // else and the next line then throws a NullReferenceException.
            FamilyType fType = obj as FamilyType;
            familyName = fType.familyName;
            typeName = fType.typeName;

            // The flag starts true, so any close other than the OK path reads as a cancel. Because
            // it is static, each new page resets it.
            isCanceled = true;
            appInfo.wizardWindow.Width = 350;
            appInfo.wizardWindow.Height = 250;

            this.InitializeComponent();

        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            localize();
            eventsOn();
            bindControls();
        }

        private void Window_UnLoaded(object sender, RoutedEventArgs e)
        {
            eventsOff();
        }

        private void eventsOn()
        {
            // Detaching first keeps a repeated Loaded event from attaching the handlers twice.
            eventsOff();
            btnNext.Click += BtnNext_Click;
            cbxSub.SelectionChanged += CbxSub_SelectionChanged;
        }

        private void eventsOff()
        {
            btnNext.Click -= BtnNext_Click;
            cbxSub.SelectionChanged -= CbxSub_SelectionChanged;
        }

        private void CbxSub_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            string sel = (string)cbxSub.SelectedValue;
            cbxCom.ItemsSource = table.components.getHangerKits(sel);
            // Index 0 preselects the first kit so OK has a value. If the list is empty,
            // SelectedValue stays null and BtnNext_Click returns without saving.
            cbxCom.SelectedIndex = 0;
        }

        private void BtnNext_Click(object sender, EventArgs e)
        {
            if (cbxCom.SelectedValue == null)
                return;
            // The chosen kit gid is kept in a static field so the caller can read it after the
            // window closes.
            selectedHangerKitGid = (string)cbxCom.SelectedValue;
            table.mappings.insert(selectedHangerKitGid, familyName, typeName);


            appInfo.wizardWindow.close();
            // isCanceled is cleared only on this path, after a mapping was inserted.
            isCanceled = false;
        }

        private void localize()
        {
            btnNext.Text = res.Str("Ok");
            appInfo.wizardWindow.wTitle.Text = "Map hanger ";
            lbl1.Text = "A hanger kit was not found for ";
            lbl2.Text = "Revit family name ";
            lbl2a.Text = familyName;
            lbl3.Text = "Revit type name ";
            lbl3a.Text = typeName;
            lbl4.Text = "Please select a hanger kit ";
            lbl8.Text = "Apply selection to ";
            lblSub.Text = "Hanger category";
            lblCom.Text = "Hanger kit";
        }

        private void bindControls()
        {
            // Clearing DataContext before assigning this again makes WPF re-evaluate every
            // binding, which assigning the same object alone would not do.
            DataContext = null;
            DataContext = this;
        }
    }
}
