/*
 * Shows an about window with the entry assembly's version and the text of Licenses.txt, read
 * relative to the current directory when the window is built; the license text sits in a
 * dependency property so the XAML can bind to it.
 */
using System;
using System.Windows;
using CommonWindows.HelperCode;
using CommonLib.HelperCode;
using System.Reflection;
using System.IO;
using System.Windows.Controls;


namespace ControlGradeDesign.Windows
{
    /// <summary>
    /// Interaction logic for WindowAbout.xaml
    /// </summary>
    public partial class WindowAbout : WindowBase
    {
        public WindowAbout()
        {
            InitializeComponent();
            // Runs after InitializeComponent, because the named textVersion element exists only
            // once the XAML is loaded.
            textVersion.Text = String.Format("Version: {0}", AssemblyInfoHelper.AssemblyVersionRemote(Assembly.GetEntryAssembly()));
            try
            {
                LicenseTexts = File.ReadAllText("Licenses.txt");
            }
            catch(Exception)
            {
                // Any read failure, such as a missing or locked file, becomes this message, so the
                // window still opens.
                LicenseTexts = "Error loading Licenses.txt";
            }
        }

        /// <summary>
        /// Registered without metadata, so the value is null until the constructor assigns it.
        /// </summary>
        public static readonly DependencyProperty LicenseTextsProperty = DependencyProperty.Register("LicenseTexts", typeof(string),
            typeof(WindowAbout));

        public string LicenseTexts
        {
            get { return (string)GetValue(LicenseTextsProperty); }
            set { SetValue(LicenseTextsProperty, value); }
        }
    }
}
