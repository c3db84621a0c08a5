/*
 * Shows a help window whose body is a troubleshooting RTF document. It loads the document the same
 * way as the about window: a localized file in the base directory wins, otherwise an embedded
 * resource is used for the "en" culture. Unlike the about window, this window attaches no
 * hyperlink handlers.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Controls;
using System.Diagnostics;

namespace Helper
{
    /// <summary>
    /// Interaction logic for helper.xaml
    /// </summary>
    public partial class HelpWindow : Window
    {
        /// <summary>
        /// LoadDoc runs after InitializeComponent so that HelpTextFlowView exists when the document
        /// is assigned.
        /// </summary>
        public HelpWindow()
        {
            RenriVel.LogWriter.Trace("Entering..");
            InitializeComponent();
            Title = Messages.Language.Instance.GetMessage(Messages.MessageType.Help);

            LoadDoc();
            RenriVel.LogWriter.Trace("Exiting.");

        }

        private void LoadDoc()
        {
            RenriVel.LogWriter.Trace("Entering..");
            MemoryStream troubleshootingDocStream = null;
            string troubleshootingContent = "";

            string helpFileName = Messages.Language.Instance.GetLocalizedHelpFileName();
            // The file name is appended directly to the base directory string.
            string docPath = AppDomain.CurrentDomain.BaseDirectory + helpFileName;
            if (File.Exists(docPath))
            {
                var bytes = File.ReadAllBytes(docPath);
                if (bytes != null)
                {
                    RenriVel.LogWriter.Debug("Load Troubleshooting from installation folder");
                    troubleshootingDocStream = new MemoryStream(bytes);
                }
            }

            // This fallback runs only when no localized file was found.
            if (troubleshootingDocStream== null)
            {
                RenriVel.LogWriter.Debug("Load TroubleshootingOnline");

                string culture = Messages.Language.Instance.GetCulture();
                // Only English has embedded troubleshooting text. For other cultures,
                // troubleshootingContent keeps its initial value.
                if (culture == "en")
                    troubleshootingContent = Helper.Properties.Resources.Troubleshooting;

                troubleshootingDocStream = new MemoryStream(Encoding.Default.GetBytes(troubleshootingContent));
            }


            FlowDocument document = new FlowDocument
            {
                Background = SystemColors.WindowBrush
            };
            TextRange textRange = new TextRange(document.ContentStart, document.ContentEnd);
            // The stream is parsed as RTF into the document, replacing its empty content.
            textRange.Load(troubleshootingDocStream, DataFormats.Rtf);

            HelpTextFlowView.Document = document;

            RenriVel.LogWriter.Trace("Exiting.");
        }
    }
}
