/*
 * A WPF user control that shows project information in tabs and report-section checkboxes, and
 * refreshes its text whenever res raises localizationEvent. The constructor subscribes Localize to
 * that event and the Unloaded handler detaches it, while the Loaded handler attaches it again.
 * Localize sets every tab header and checkbox caption through res.Str, and copies the project and
 * contact fields from projectInformation into the labels.
 */
using System.Windows;
using System.Windows.Controls;
using static vCalcDataReports.table;
using ZenbeRel;

namespace vCalcReports.frames {
    public partial class frameProjectInformation : UserControl {

        #region *** constructors ***

        public frameProjectInformation() {

            InitializeComponent();
            res.localizationEvent += Localize;
            // Detaching on unload keeps the static event from holding this control and updating it
            // after it leaves the visual tree.
            Unloaded += (s, e) => { res.localizationEvent -= Localize; };

        }

        #endregion *** constructors ***

        #region *** methods ***

        /// <summary>
        /// The name argument is not read; each call rewrites all captions and labels regardless of
        /// its value.
        /// </summary>
        public void Localize(string name = "") {
            tabProject.Header = res.Str("Project");
            tabContact.Header = res.Str("Contact");
            tabNotes.Header = res.Str("Notes");
            cbxProjectInformation.Content = res.Str("Project information");
            cbxDesigninformation.Content = res.Str("Design information");
            cbxWaterSupplyInformation.Content = res.Str("Water supply information");
            cbxContactInformation.Content = res.Str("Contact information");
            cbxNotes.Content = res.Str("Notes");
            cbxFlowTestSummary.Content = res.Str("Flow test summary");
            cbxSupplyAnalysis.Content = res.Str("Supply analysis");
            cbxFullPipeTable.Content = res.Str("Full pipe table");
            cbxSimplePipeTable.Content = res.Str("Simple pipe table");
            cbxEqlDetails.Content = res.Str("Include EQL details");
            cbxCurveDetails.Content = res.Str("Curve details");
            // The labels are reloaded from projectInformation on every call, so a localization
            // event also shows any field values changed since the last call.
            lblProjectName.Text = projectInformation.strProjectName;
            lblLocation.Text = projectInformation.strLocation;
            lblDrawingNo.Text = projectInformation.strDrawingNo;
            lblDate.Text = projectInformation.strDate;
            lblContractorName.Text = projectInformation.strContractorName;
            lblContractorAddress.Text = projectInformation.strContractorAddress;
            lblContractorPhone.Text = projectInformation.strContractorPhone;
            lblDesignerName.Text = projectInformation.strDesignerName;
            lblAuthority.Text = projectInformation.strAuthority;

        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e) {
            // Removing before adding keeps exactly one subscription: Loaded can follow the
            // constructor's subscription, or come after Unloaded removed it, and removing an
            // absent handler does nothing.
            res.localizationEvent -= Localize;
            res.localizationEvent += Localize;
        }
        #endregion *** methods ***
    }
}
