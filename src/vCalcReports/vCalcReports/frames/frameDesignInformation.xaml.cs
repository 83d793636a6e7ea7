/*
 * Shows design-area and water-supply details from table.designAreasInfo in two tabs. Localize
 * fills the tab headers from the resource strings and the captions from string properties of
 * designAreasInfo. The Loaded handler subscribes Localize to localizationEvent, re-reads
 * designAreasInfo and rebinds it as the DataContext.
 */
using System.Windows;
using System.Windows.Controls;
using vCalcDataReports;
using ZenbeRel;

namespace vCalcReports.frames
{
    /// <summary>
    /// Interaction logic for frameDesignInformation.xaml
    /// </summary>
    public partial class frameDesignInformation : UserControl
    {
        public frameDesignInformation()
        {
            InitializeComponent();
            // Subscribed while the control is loaded and removed when it unloads, so every language
            // change updates this control while it is shown.
            Unloaded += (s, e) => res.localizationEvent -= Localize;
        }

        /// <summary>
        /// The caption texts are copied from designAreasInfo rather than looked up with res.Str, so
        /// they show whatever that object holds when this method runs. The name argument is unused.
        /// </summary>
        public void Localize(string name = "")
        {
            tabDesign.Header = res.Str("Details");
            tabWater.Header = res.Str("Water supply information");

            lblRemoteAreaLocation.Text = table.designAreasInfo.strRemoteAreaLocation;
            lblOccupancy.Text = table.designAreasInfo.strOccupancy;
            lblDensity.Text = table.designAreasInfo.strSprinklerDensity;
            lblDensityUnits.Text = table.designAreasInfo.strSprinklerDensityUnits;
            lblArea.Text = table.designAreasInfo.strArea;
            lblAreaUnits.Text = table.designAreasInfo.strAreaUnits;
            lblCoverage.Text = table.designAreasInfo.strCoverage;
            lblCoverageUnits.Text = table.designAreasInfo.strCoverageUnits;
            lblSprinklerType.Text = table.designAreasInfo.strSprinklerType;
            lblSprinklerCount.Text = table.designAreasInfo.strSprinklerCount;
            lblInRackDemand.Text = table.designAreasInfo.strInRackDemand;
            lblHoseStreams.Text = table.designAreasInfo.strHoseStreams;
            lblSystemType.Text = table.designAreasInfo.strSystemType;
            lblVolumeDry.Text = table.designAreasInfo.strVolumeDry;
            lblVolumeDryUnits.Text = table.designAreasInfo.strVolumeDryUnits;
            lblWaterDate.Text = table.designAreasInfo.strWaterDate;
            lblWaterLocation.Text = table.designAreasInfo.strWaterLocation;
            lblWaterSource.Text = table.designAreasInfo.strWaterSource;
        }

        /// <summary>
        /// This handler does not call Localize itself; the captions change only when
        /// localizationEvent fires or a caller invokes Localize.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Removing before adding leaves exactly one subscription, however many times Loaded
            // fires.
            res.localizationEvent -= Localize;
            res.localizationEvent += Localize;
            // The data is read before rebinding so the bound fields show the freshly read values.
            table.designAreasInfo.read();
            // Setting null first forces the bindings to refresh even though the same instance is
            // assigned again.
            this.DataContext = null;
            this.DataContext = table.designAreasInfo;
        }
    }
}
