/*
 * Shows the sprinkler groups that differ by orientation, K-factor or diameter, and records whether
 * the user confirmed. A group box is made visible and filled from its matching group list only
 * when its mixture flag is set. Confirmed is true only after OK; Cancel, or closing the window any
 * other way, leaves it false.
 */
using System;
using System.Windows;

namespace vCalc
{
    public partial class SprinklerFilterDialog : Window
    {
        public SprinklerMixtureResult MixtureResult { get; private set; }
        public bool Confirmed { get; private set; }

        public SprinklerFilterDialog(SprinklerMixtureResult mixture)
        {
            InitializeComponent();
            // The mixture is kept as given and handed back unchanged through MixtureResult.
            MixtureResult = mixture;

            if (mixture.HasOrientationMixture)
            {
                grpOrientation.Visibility = Visibility.Visible;
                lstOrientation.ItemsSource = mixture.OrientationGroups;
            }
            if (mixture.HasKFactorMixture)
            {
                grpKFactor.Visibility = Visibility.Visible;
                lstKFactor.ItemsSource = mixture.KFactorGroups;
            }
            if (mixture.HasDiameterMixture)
            {
                grpDiameter.Visibility = Visibility.Visible;
                lstDiameter.ItemsSource = mixture.DiameterGroups;
            }

            btnOk.Click += BtnOk_Click;
            btnCancel.Click += BtnCancel_Click;
        }

        private void BtnOk_Click(object sender, EventArgs e)
        {
            Confirmed = true;
            Close();
        }

        private void BtnCancel_Click(object sender, EventArgs e)
        {
            Confirmed = false;
            Close();
        }
    }
}
