/*
 * Dialog that only collects a client, farm and file name; it performs no export itself. The window
 * is its own DataContext once loaded. OkCommand becomes available when all three values are
 * non-blank; running it sets IsUploadClicked and closes, leaving the entered values on the window.
 */
using System.Windows;
using System.Windows.Input;
using CommonWindows.HelperCode;

namespace JdEicHelpers
{
    /// <summary>
    /// Interaction logic for WindowExportShapefile.xaml
    /// </summary>
    public partial class WindowExportShapefile : WindowBase
    {
        /// <summary>
        /// Bound in XAML to the confirm button and the Enter key; availability comes from
        /// okCommandCanExecute.
        /// </summary>
        public static RoutedUICommand OkCommand = new RoutedUICommand("OkCommand", "OkCommand", typeof(WindowExportShapefile));
        public static readonly DependencyProperty ClientProperty = DependencyProperty.Register("Client", typeof(string), typeof(WindowExportShapefile), new PropertyMetadata("Default Client"));
        public static readonly DependencyProperty FarmProperty = DependencyProperty.Register("Farm", typeof(string), typeof(WindowExportShapefile), new PropertyMetadata("Default Farm"));
        /// <summary>
        /// The "File name" placeholder counts as non-blank, so OK is enabled right away with all
        /// three defaults.
        /// </summary>
        public static readonly DependencyProperty FileNameProperty = DependencyProperty.Register("FileName", typeof(string), typeof(WindowExportShapefile), new PropertyMetadata("File name"));
        /// <summary>
        /// Stays false when the window is closed by Cancel or the title bar.
        /// </summary>
        public static readonly DependencyProperty IsUploadClickedProperty = DependencyProperty.Register("IsUploadClicked", typeof(bool), typeof(WindowExportShapefile), new PropertyMetadata(false));

        public WindowExportShapefile()
        {
            InitializeComponent();
            // Explicitly reset so each new window starts with no confirmed result.
            IsUploadClicked = false;
            Loaded += windowExportShapefile_Loaded;
        }

        private void windowExportShapefile_Loaded(object sender, RoutedEventArgs e)
        {
            // Lets the XAML bind to this window's dependency properties.
            DataContext = this;
        }

        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        //save button is clicked or enter is pressed
        private void okCommandHandler(object sender, ExecutedRoutedEventArgs e)
        {
            // The flag is set before Close, so it is already true when the window finishes
            // closing.
            IsUploadClicked = true;
            Close();
        }

        private void okCommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Each of the three values must contain a non-whitespace character.
            e.CanExecute = !string.IsNullOrWhiteSpace(Client) && !string.IsNullOrWhiteSpace(Farm) && !string.IsNullOrWhiteSpace(FileName);
        }

        public string Client
        {
            get
            {
                return (string)GetValue(ClientProperty);
            }
            set
            {
                SetValue(ClientProperty, value);
            }
        }

        public string Farm
        {
            get
            {
                return (string)GetValue(FarmProperty);
            }
            set
            {
                SetValue(FarmProperty, value);
            }
        }

        public string FileName
        {
            get
            {
                return (string)GetValue(FileNameProperty);
            }
            set
            {
                SetValue(FileNameProperty, value);
            }
        }

        public bool IsUploadClicked
        {
            get
            {
                return (bool)GetValue(IsUploadClickedProperty);
            }
            set
            {
                SetValue(IsUploadClickedProperty, value);
            }
        }
    }
}
