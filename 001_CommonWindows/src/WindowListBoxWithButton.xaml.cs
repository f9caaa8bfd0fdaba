/*
 * Shows a message window that pairs main and title text with either a plain list of strings or a
 * three-column table, plus a set of Yes/No/OK/Cancel buttons chosen from a MessageBoxButton value.
 * The constructors chain so that the parameterless one builds the visual tree first, and the text,
 * button and data steps then run on controls that already exist. A button click stores its result
 * in _closeMode and closes the window. The Closed handler then passes that result, or Cancel when
 * no button was used, to the optional callback. The static Show methods that take onClose open the
 * window modelessly and report only through the callback, while the modal helpers block and return
 * _closeMode directly.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using CommonLib;
using CommonLib.HelperCode;
using CommonWindows.HelperCode;
using NGettext.Wpf;
using Visibility = System.Windows.Visibility;

namespace CommonWindows
{
    /// <summary> Interaction logic for WindowListBoxWithButton.xaml </summary>
    public partial class WindowListBoxWithButton : WindowBase
    {
        /// <summary>
        /// Bound list for the plain-list form of the window. The registered default collection
        /// belongs to the property metadata, so it is one instance for every window that never
        /// assigns its own.
        /// </summary>
        public static readonly DependencyProperty ListDataProperty = DependencyProperty.Register(nameof(ListData), typeof(ObservableCollection<string>), typeof(WindowListBoxWithButton), new UIPropertyMetadata(new ObservableCollection<string>()));
        public static readonly DependencyProperty ColumnDataProperty = DependencyProperty.Register(nameof(ColumnData), typeof(ObservableCollection<ColumnCurrentAndNewData>), typeof(WindowListBoxWithButton), new UIPropertyMetadata(new ObservableCollection<ColumnCurrentAndNewData>()));
        public static readonly DependencyProperty ErrorTextProperty = DependencyProperty.Register(nameof(ErrorText), typeof(string), typeof(WindowListBoxWithButton), new UIPropertyMetadata(string.Empty));
        public static readonly DependencyProperty CheckBoxTextProperty = DependencyProperty.Register(nameof(CheckBoxText), typeof(string), typeof(WindowListBoxWithButton), new UIPropertyMetadata(string.Empty));
        public static readonly DependencyProperty TitleTextProperty = DependencyProperty.Register(nameof(TitleText), typeof(string), typeof(WindowListBoxWithButton), new UIPropertyMetadata(string.Empty));
        /// <summary>
        /// The button captions default to translated words through the gettext extension. These are
        /// evaluated once, when the class is first initialised, so a later language change does not
        /// alter these defaults.
        /// </summary>
        public static readonly DependencyProperty YesTextProperty = DependencyProperty.Register(nameof(YesText), typeof(string), typeof(WindowListBoxWithButton), new UIPropertyMetadata("Yes".@_()));
        public static readonly DependencyProperty NoTextProperty = DependencyProperty.Register(nameof(NoText), typeof(string), typeof(WindowListBoxWithButton), new UIPropertyMetadata("No".@_()));
        public static readonly DependencyProperty OkTextProperty = DependencyProperty.Register(nameof(OkText), typeof(string), typeof(WindowListBoxWithButton), new UIPropertyMetadata("OK".@_()));
        public static readonly DependencyProperty CancelTextProperty = DependencyProperty.Register(nameof(CancelText), typeof(string), typeof(WindowListBoxWithButton), new UIPropertyMetadata("Cancel".@_()));
        /// <summary>
        /// Default text size is 24; the constructor lowers it to 13 for two specific console
        /// application names.
        /// </summary>
        public static readonly DependencyProperty TextFontSizeProperty = DependencyProperty.Register(nameof(TextFontSize), typeof(double), typeof(WindowListBoxWithButton), new UIPropertyMetadata(24.0d));
        public static readonly DependencyProperty Column1HeadingProperty = DependencyProperty.Register(nameof(Column1Heading), typeof(string), typeof(WindowListBoxWithButton), new PropertyMetadata("Name".@_()));

        public static readonly DependencyProperty Column2HeadingProperty = DependencyProperty.Register(nameof(Column2Heading), typeof(string), typeof(WindowListBoxWithButton), new PropertyMetadata("Current".@_()));

        public static readonly DependencyProperty Column3HeadingProperty = DependencyProperty.Register(nameof(Column3Heading), typeof(string), typeof(WindowListBoxWithButton), new PropertyMetadata("New".@_()));
        /// <summary>
        /// Optional callback that receives the result after the window has closed; when it is null,
        /// nothing is notified.
        /// </summary>
        private readonly Action<MessageBoxResult> _onClose;
        /// <summary>
        /// Result of the clicked button. It stays null until a button is pressed, which lets the
        /// modal helpers return null when the window is closed some other way.
        /// </summary>
        private MessageBoxResult? _closeMode;

        public WindowListBoxWithButton()
        {
            // Each window gets its own ColumnData collection before it binds, so rows of other
            // windows are not shared or cleared.
            ColumnData = new ObservableCollection<ColumnCurrentAndNewData>();
            // Creates the named buttons that setButtons later changes, so every other constructor
            // chains here first.
            InitializeComponent();
        }

        public WindowListBoxWithButton(string mainText, string titleText, MessageBoxButton button, Action<MessageBoxResult> onClose = null) : this()
        {
            ErrorText = mainText;
            TitleText = titleText;
            // For two specific console application names, the window uses 13-point text and caps
            // its width at 500; otherwise the defaults apply.
            if (Telemetry.ApplicationName == SolroraSoftwareNames.TerrainCompareAndMapping_Console || Telemetry.ApplicationName == SolroraSoftwareNames.RoadDesignForCatTerrain_Console)
            {
                TextFontSize = 13;
                MaxWidth = 500;
            }
            _onClose = onClose;
            _closeMode = null;
            // Removing the handler before adding it keeps exactly one closed subscription on this
            // instance.
            Closed -= closed;
            Closed += closed;
            // Must run after InitializeComponent has created the four buttons.
            setButtons(button);
        }

        public WindowListBoxWithButton(string mainText, string titleText, IEnumerable<string> listData, MessageBoxButton button, Action<MessageBoxResult> onClose = null) : this(mainText, titleText, button, onClose)
        {
            // An ObservableCollection passed in is used as is, so later changes the caller makes
            // to it show in the list; any other sequence goes through ToObservable.
            ListData = listData as ObservableCollection<string> ?? listData.ToObservable();
        }

        public WindowListBoxWithButton(string mainText, string titleText, List<(string, string, string)> columnText, MessageBoxButton button, Action<MessageBoxResult> onClose = null) : this(mainText, titleText, button, onClose)
        {
            // The tuples become table rows in the order given.
            setColumnData(columnText);
        }

        /// <summary>
        /// Modeless: returns at once and reports the outcome only through onClose.
        /// </summary>
        public static void Show(Window owner, string mainText, string titleText, List<(string, string, string)> columnText, MessageBoxButton button, Action<MessageBoxResult> onClose = null)
        {
            var messageBox = new WindowListBoxWithButton(mainText, titleText, columnText, button, onClose)
                             {
                                 Owner = owner
                             };
            messageBox.Show();
        }

        /// <summary>
        /// Blocks until the window closes. Returns the clicked button's result, or null when the
        /// window was closed without a button, for example from the title bar.
        /// </summary>
        public static MessageBoxResult? ShowDialog(Window owner, string mainText, string titleText, List<(string, string, string)> columnText, MessageBoxButton button)
        {
            var messageBox = new WindowListBoxWithButton(mainText, titleText, columnText, button, null)
                             {
                                 Owner = owner
                             };
            messageBox.ShowDialog();

            return messageBox._closeMode;
        }

        /// <summary>
        /// Modeless list variant; the initialiser assigns the list after the constructor has set
        /// the text and the buttons.
        /// </summary>
        public static void Show(Window owner, string mainText, string titleText, IEnumerable<string> data, MessageBoxButton button, Action<MessageBoxResult> onClose = null)
        {
            var messageBox = new WindowListBoxWithButton(mainText, titleText, button, onClose)
                             {
                                 Owner = owner,
                                 ListData = data as ObservableCollection<string> ?? data.ToObservable()
                             };
            messageBox.Show();
        }

        /// <summary>
        /// A call that leaves out onClose binds to this modal overload rather than the one above,
        /// because C# prefers the candidate that needs no default arguments. For example,
        /// Show(owner, text, title, items, MessageBoxButton.OK) blocks and returns a result.
        /// </summary>
        public static MessageBoxResult? Show(Window owner, string mainText, string titleText, IEnumerable<string> data, MessageBoxButton button)
        {
            var messageBox = new WindowListBoxWithButton(mainText, titleText, button, null)
                             {
                                 Owner = owner,
                                 ListData = data as ObservableCollection<string> ?? data.ToObservable()
                             };
            messageBox.ShowDialog();

            return messageBox._closeMode;
        }

        private void setColumnData(List<(string, string, string)> columnData)
        {
            // Existing rows are cleared first, so calling this again replaces the table rather
            // than appending to it.
            ColumnData.Clear();
            foreach ((string, string, string) tuple in columnData)
            {
                // Item1, Item2 and Item3 go to the row constructor in that order.
                ColumnData.Add(new ColumnCurrentAndNewData(tuple.Item1, tuple.Item2, tuple.Item3));
            }

            // Asks the property system to re-evaluate ColumnData after its rows were changed in
            // place.
            CoerceValue(ColumnDataProperty);
        }

        private void setButtons(MessageBoxButton button)
        {
            // All four buttons are hidden first and then only the needed ones are shown. Hidden,
            // unlike Collapsed, keeps each button's layout space.
            YesButton.Visibility = Visibility.Hidden;
            NoButton.Visibility = Visibility.Hidden;
            OkButton.Visibility = Visibility.Hidden;
            CancelButton.Visibility = Visibility.Hidden;
            switch (button)
            {
                case MessageBoxButton.OKCancel:
                    OkButton.Visibility = Visibility.Visible;
                    CancelButton.Visibility = Visibility.Visible;
                    break;
                case MessageBoxButton.YesNoCancel:
                    YesButton.Visibility = Visibility.Visible;
                    NoButton.Visibility = Visibility.Visible;
                    CancelButton.Visibility = Visibility.Visible;
                    break;
                case MessageBoxButton.YesNo:
                    YesButton.Visibility = Visibility.Visible;
                    NoButton.Visibility = Visibility.Visible;
                    break;
                // OK and any value not listed above both end with a lone OK button.
                case MessageBoxButton.OK:
                default:
                    OkButton.Visibility = Visibility.Visible;
                    break;
            }
        }

        public ObservableCollection<string> ListData
        {
            get { return (ObservableCollection<string>)GetValue(ListDataProperty); }
            set { SetValue(ListDataProperty, value); }
        }

        public ObservableCollection<ColumnCurrentAndNewData> ColumnData
        {
            get { return (ObservableCollection<ColumnCurrentAndNewData>)GetValue(ColumnDataProperty); }
            set { SetValue(ColumnDataProperty, value); }
        }

        public string ErrorText
        {
            get { return (string)GetValue(ErrorTextProperty); }
            set { SetValue(ErrorTextProperty, value); }
        }

        public string CheckBoxText
        {
            get { return (string)GetValue(CheckBoxTextProperty); }
            set { SetValue(CheckBoxTextProperty, value); }
        }

        public string TitleText
        {
            get { return (string)GetValue(TitleTextProperty); }
            set { SetValue(TitleTextProperty, value); }
        }

        public string YesText
        {
            get { return (string)GetValue(YesTextProperty); }
            set { SetValue(YesTextProperty, value); }
        }

        public string NoText
        {
            get { return (string)GetValue(NoTextProperty); }
            set { SetValue(NoTextProperty, value); }
        }

        public string OkText
        {
            get { return (string)GetValue(OkTextProperty); }
            set { SetValue(OkTextProperty, value); }
        }

        public string CancelText
        {
            get { return (string)GetValue(CancelTextProperty); }
            set { SetValue(CancelTextProperty, value); }
        }

        public double TextFontSize
        {
            get { return (double)GetValue(TextFontSizeProperty); }
            set { SetValue(TextFontSizeProperty, value); }
        }

        public string Column1Heading
        {
            get { return (string)GetValue(Column1HeadingProperty); }
            set { SetValue(Column1HeadingProperty, value); }
        }

        public string Column2Heading
        {
            get { return (string)GetValue(Column2HeadingProperty); }
            set { SetValue(Column2HeadingProperty, value); }
        }

        public string Column3Heading
        {
            get { return (string)GetValue(Column3HeadingProperty); }
            set { SetValue(Column3HeadingProperty, value); }
        }

        private void closed(object sender, EventArgs e)
        {
            // A close without a button press, such as from the title bar, reports Cancel to the
            // callback.
            _onClose?.Invoke(_closeMode ?? MessageBoxResult.Cancel);
        }

        private void messageButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button)
            {
                // The button's Tag selects the result, and an unmatched tag counts as Cancel. A
                // sender that is not a Button leaves the previous result unchanged and the window
                // still closes.
                switch (button.Tag.ToString())
                {
                    case "YES":
                        _closeMode = MessageBoxResult.Yes;
                        break;
                    case "NO":
                        _closeMode = MessageBoxResult.No;
                        break;
                    case "OK":
                        _closeMode = MessageBoxResult.OK;
                        break;
                    case "CANCEL":
                        _closeMode = MessageBoxResult.Cancel;
                        break;
                    default:
                        _closeMode = MessageBoxResult.Cancel;
                        break;
                }
            }

            // Closing raises Closed, which hands the stored result to the callback.
            Close();
        }
    }
}
