/*
 * Code-behind for an About window. The constructor builds the XAML controls, then fills the title
 * and text blocks from its arguments, and the OK button closes the window.
 */
using System.Windows;
using LormeNix.Common.Properties;

namespace LormeNix.Common.Windows
{
    public partial class AboutDialog
    {
        public AboutDialog(string connectorName, string versionNumber, string revisionNumber, string versionLabel)
        {
            // Must run first so the named text blocks exist before Initialize writes to them.
            InitializeComponent();
            Initialize(connectorName, versionNumber, revisionNumber, versionLabel);
        }

        private void Initialize(string connectorName, string versionNumber, string revisionNumber, string versionLabel)
        {
            Title = string.Format(LocalizableResourcesUI.AboutBoxTitle, connectorName);
            connectorNameTextBlock.Text = connectorName;

            versionNumberTextBlock.Text = versionNumber;
            revisionNumberTextBlock.Text = revisionNumber;

            // The label block is shown only when a label is given; otherwise its visibility stays
            // as the markup sets it.
            if (!string.IsNullOrEmpty(versionLabel))
            {
                versionLabelTagTextBlock.Visibility = Visibility.Visible;
                versionLabelTagTextBlock.Text = versionLabel;
            }
        }

        private void okButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
