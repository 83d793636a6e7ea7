/*
 * Dialog that lists the groups of a mixed sprinkler selection: orientation, K-factor and diameter
 * groups, each shown only when the mixture reports it. Confirmed records whether OK was pressed.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace vCalc.Dialogs
{
    public partial class SprinklerFilterDialog : Window
    {
        public SprinklerMixtureResult MixtureResult { get; private set; }
        /// <summary>
        /// Stays false if the window is closed without either button, so callers see that as a
        /// cancel.
        /// </summary>
        public bool Confirmed { get; private set; }

        public SprinklerFilterDialog(SprinklerMixtureResult mixture)
        {
            InitializeComponent();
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
