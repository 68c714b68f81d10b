/*
 * Hosts the model selection control in a window. On open it restores the control's start folder
 * and positioning from registry settings, and it writes them back only when OK is clicked. The
 * first activation runs an update check once. Resizing stretches a separator label to fill the
 * space left beside the buttons and the version text.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace ZenteVel.RevitPlugin
{
    public partial class CoordinationModelSelectionDialog : Window
    {
        private bool m_PerformUpdateCheck = true;

        public CoordinationModelSelectionDialog()
        {
            InitializeComponent();

            AssemblyName myAssemblyName = typeof(CoordinationModelSelectionDialog).Assembly.GetName();
            String myVersionString = myAssemblyName.Version.ToString();
            String productName = AssemblyUtil.Instance.Product;
            // Shown as the product name followed by the assembly version in parentheses.
            versionText.Text = productName + " (" + myVersionString + ")";
            
            m_CoordinationModelControl.InitialDirectory = RegistryUtil.Instance.PrfDirectory;
            m_CoordinationModelControl.Positioning = RegistryUtil.Instance.Positioning;

            SizeChanged += CoordinationModelSelectionDialog_SizeChanged;
            Activated += CoordinationModelSelectionDialog_Activated;
        }

        private void CoordinationModelSelectionDialog_Activated(object sender, EventArgs e)
        {
            // Activated fires every time the window regains focus; clearing the flag limits the
            // update check to the first activation.
            if (m_PerformUpdateCheck)
            {
                m_PerformUpdateCheck = false;

                VersionChecker myVersionChecker = new VersionChecker();
                myVersionChecker.CheckForUpdatedVersion(this);
            }
        }

        private void CoordinationModelSelectionDialog_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Worked example: a window 600 wide with two 80-wide buttons and a 200-wide version
            // text gives 600 - 60 - 360 = 180. Narrower windows are clamped to 0, so Width is
            // never set negative.
            double width = ActualWidth - 60 - (okButton.ActualWidth + cancelButton.ActualWidth + versionText.ActualWidth);
            if (width < 0)
            {
                width = 0;
            }
            separatorLabel.Width = width;
        }

        public CoordinationModelSet CoordinationModelSet
        {
            get
            {
                return m_CoordinationModelControl.CoordinationModelSet;
            }
            set
            {
                m_CoordinationModelControl.CoordinationModelSet = value;
            }
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // Saved before closing, so the next dialog opens in the last browsed folder with the
            // last positioning.
            RegistryUtil.Instance.PrfDirectory = m_CoordinationModelControl.InitialDirectory;
            RegistryUtil.Instance.Positioning = m_CoordinationModelControl.Positioning;

            DialogResult = true;
            Close();
        }
    }
}
