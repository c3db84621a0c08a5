/*
 * Shows an about window whose body is an RTF document. It prefers a localized file in the
 * application's base directory and otherwise falls back to an embedded resource, which is supplied
 * only for the English culture. After the RTF is parsed into a FlowDocument, the code walks the
 * logical tree and gives every hyperlink a handler that opens its address in a new process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Navigation;
using System.Windows.Controls;
using System.Diagnostics;

namespace Helper
{
    /// <summary>
    /// Interaction logic for about.xaml
    /// </summary>
    public partial class AboutWindow : Window
    {
        /// <summary>
        /// InitializeComponent must run before LoadDoc, because LoadDoc assigns to the
        /// HelpTextFlowView element created by the XAML.
        /// </summary>
        public AboutWindow()
        {
            RenriVel.LogWriter.Trace("Entering..");
            InitializeComponent();
            Title = Messages.Language.Instance.GetMessage(Messages.MessageType.About);

            LoadDoc();
            RenriVel.LogWriter.Trace("Exiting.");

        }

        private void LoadDoc()
        {
            RenriVel.LogWriter.Trace("Entering..");
            MemoryStream aboutDocStream = null;
            string readmeContent = "";

            string helpFileName = Messages.Language.Instance.GetLocalizedReadMeFileName();
            // The file name is appended directly to the base directory string, with no
            // Path.Combine.
            string docPath = AppDomain.CurrentDomain.BaseDirectory + helpFileName;
            if (File.Exists(docPath))
            {
                var bytes = File.ReadAllBytes(docPath);
                if (bytes != null)
                {
                    RenriVel.LogWriter.Debug("Load ReadMe from installation folder");
                    aboutDocStream = new MemoryStream(bytes);
                }
            }

            // This is reached only when the localized file is absent from the base directory.
            if (aboutDocStream == null)
            {
                RenriVel.LogWriter.Debug("Load ReadMeOnline");
                string culture = Messages.Language.Instance.GetCulture();
                // Only the "en" culture gets embedded resource text. For any other culture,
                // readmeContent keeps its initial value.
                if (culture == "en")
                    readmeContent = Helper.Properties.Resources.ReadMe;

                aboutDocStream = new MemoryStream(Encoding.Default.GetBytes(readmeContent));
            }


            FlowDocument document = new FlowDocument
            {
                Background = SystemColors.WindowBrush
            };
            TextRange textRange = new TextRange(document.ContentStart, document.ContentEnd);
            // Load replaces the empty document range with the parsed RTF. The Hyperlink elements
            // exist only after this call, so subscribing must come afterwards.
            textRange.Load(aboutDocStream, DataFormats.Rtf);

            // Hook up the link request handlers
            SubscribeHyperlinkHandlers(document);

            HelpTextFlowView.Document = document;

            RenriVel.LogWriter.Trace("Exiting.");
        }

        private void SubscribeHyperlinkHandlers(FlowDocument flowDocument)
        {
            foreach (Hyperlink link in GetVisuals(flowDocument).OfType<Hyperlink>())
            {
                link.RequestNavigate += link_RequestNavigate;
            }
        }

        /// <summary>
        /// Walks the logical tree depth-first in pre-order, yielding each node before its
        /// descendants. OfType skips children that are not DependencyObjects, such as plain
        /// strings. For example, Paragraph→Hyperlink→Run yields Paragraph, then Hyperlink, then
        /// Run.
        /// </summary>
        static public IEnumerable<DependencyObject> GetVisuals(DependencyObject root)
        {
            foreach (DependencyObject child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
            {
                yield return child;

                foreach (DependencyObject descendants in GetVisuals(child))
                    yield return descendants;
            }
        }

        /// <summary>
        /// Starts a process for the link's absolute URI. Setting Handled stops the event from
        /// routing further.
        /// </summary>
        private void link_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
            e.Handled = true;
        }


    }
}
