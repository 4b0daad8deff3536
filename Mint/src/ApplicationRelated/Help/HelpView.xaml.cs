using Mint;
using System.Reflection;
using System.Windows;

namespace Topas4Server
{
    /// <summary>
    /// The help window; each section is a text shown on its own.
    /// </summary>
    public partial class HelpView : Window
    {
        public enum HelpSections
        {
            About
        }

        public HelpView()
        {
            InitializeComponent();
        }

        public void AcivateAndShowSection(HelpSections section)
        {
            var name = Assembly.GetExecutingAssembly().GetName();
            SectionText.Text = name.Name + " " + name.Version + "\n" + ApplicationFolders.CompanyName;
            Show();
            Activate();
        }
    }
}
