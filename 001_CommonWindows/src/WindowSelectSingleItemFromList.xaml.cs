/*
 * Shows a list of strings for the user to pick from, and the window's own properties serve as the
 * binding source for title, prompt, button text and selection mode. The constructor preselects the
 * item of a one-item list. The Loaded handler can select every item and then focuses the list. OK
 * asks for confirmation when MaxVerticalError exceeds the recommended 0.025; once accepted, it
 * clears IsCancelled and sets DialogResult to true, while Cancel sets DialogResult to false. The
 * caller reads ListSelection for one pick or ListSelections for several.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CommonLib.HelperCode;
using CommonWindows.HelperCode;
using NGettext.Wpf;
using MessageBox = CommonLib.HelperCode.MessageBoxHelper;

namespace CommonWindows
{
    /// <summary> Interaction logic for WindowSelectSingleItemFromList.xaml </summary>
    public partial class WindowSelectSingleItemFromList : WindowBase
    {
        /// <summary>
        /// Recommended largest vertical error. It is both the MaxVerticalError default and the
        /// threshold above which OK asks for confirmation.
        /// </summary>
        public const double RCD_VERTICAL_ERROR_RECOMMENDED = 0.025;

        public WindowSelectSingleItemFromList(IEnumerable<string> list)
        {
            // Builds the list box before any property or the focus step touches it.
            InitializeComponent();
            // Starts as cancelled; only an accepted OK clears it.
            IsCancelled    =  true;
            ListOfItems    =  list;
            // Count() walks the whole sequence. When it holds exactly one item, that item is
            // preselected, so ListSelection already holds it before the user acts.
            if (ListOfItems.Count() == 1)
            {
                ListSelection = ListOfItems.First();
            }

            // Loaded fires only when the window is shown, so SelectAllOnLoad takes effect only if
            // it is set before then.
            Loaded += windowSelectSingleItemFromList_Loaded;
            // Bindings in the markup resolve against this window's own properties.
            DataContext = this;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        private void windowSelectSingleItemFromList_Loaded(object sender, RoutedEventArgs e)
        {
            if (SelectAllOnLoad)
            {
                SelectAll();
            }

            // Keyboard focus goes to the list so that arrow keys work at once.
            Keyboard.Focus(listBoxListOfItems);
        }

        public SelectionMode ListBoxSelectionMode
        {
            get => (SelectionMode)GetValue(ListBoxSelectionModeProperty);
            set => SetValue(ListBoxSelectionModeProperty, value);
        }

        /// <summary>
        /// Defaults to Single; SelectAll copies this value into the list box before selecting.
        /// </summary>
        public static readonly DependencyProperty ListBoxSelectionModeProperty = DependencyProperty.Register(nameof(ListBoxSelectionMode),
                                                                                                             typeof(SelectionMode),
                                                                                                             typeof(WindowSelectSingleItemFromList),
                                                                                                             new UIPropertyMetadata(SelectionMode.Single));

        public double MaxVerticalError
        {
            get => (double)GetValue(MaxVerticalErrorProperty);
            set => SetValue(MaxVerticalErrorProperty, value);
        }

        public bool ShowMaxVerticalError
        {
            get => (bool)GetValue(ShowMaxVerticalErrorProperty);
            set => SetValue(ShowMaxVerticalErrorProperty, value);
        }

        /// <summary>
        /// Defaults to the recommended value, so OK warns only when a caller raises it, for example
        /// to 0.05. A value of exactly 0.025 passes without a prompt.
        /// </summary>
        public static readonly DependencyProperty MaxVerticalErrorProperty = DependencyProperty.Register(nameof(MaxVerticalError),
                                                                                                         typeof(double),
                                                                                                         typeof(WindowSelectSingleItemFromList),
                                                                                                         new UIPropertyMetadata(RCD_VERTICAL_ERROR_RECOMMENDED));

        public static readonly DependencyProperty ShowMaxVerticalErrorProperty = DependencyProperty.Register(nameof(ShowMaxVerticalError),
                                                                                                             typeof(bool),
                                                                                                             typeof(WindowSelectSingleItemFromList),
                                                                                                             new UIPropertyMetadata(false));

        public string SelectionWindowTitle
        {
            get => (string)GetValue(SelectionWindowTitleProperty);
            set => SetValue(SelectionWindowTitleProperty, value);
        }

        public static readonly DependencyProperty SelectionWindowTitleProperty = DependencyProperty.Register(nameof(SelectionWindowTitle),
                                                                                                             typeof(string),
                                                                                                             typeof(WindowSelectSingleItemFromList),
                                                                                                             new UIPropertyMetadata("Select an item from the list"));

        public string PromptText
        {
            get => (string)GetValue(PromptTextProperty);
            set => SetValue(PromptTextProperty, value);
        }

        public static readonly DependencyProperty PromptTextProperty = DependencyProperty.Register(nameof(PromptText),
                                                                                                   typeof(string),
                                                                                                   typeof(WindowSelectSingleItemFromList),
                                                                                                   new UIPropertyMetadata(string.Empty));

        public string CancelButtonText
        {
            get => (string)GetValue(CancelButtonTextProperty);
            set => SetValue(CancelButtonTextProperty, value);
        }

        public static readonly DependencyProperty CancelButtonTextProperty = DependencyProperty.Register(nameof(CancelButtonText),
                                                                                                         typeof(string),
                                                                                                         typeof(WindowSelectSingleItemFromList),
                                                                                                         new UIPropertyMetadata("Cancel"));

        public bool MustSelectAtLeastOne
        {
            get => (bool)GetValue(MustSelectAtLeastOneProperty);
            set => SetValue(MustSelectAtLeastOneProperty, value);
        }

        public static readonly DependencyProperty MustSelectAtLeastOneProperty = DependencyProperty.Register(nameof(MustSelectAtLeastOne),
                                                                                                             typeof(bool),
                                                                                                             typeof(WindowSelectSingleItemFromList),
                                                                                                             new UIPropertyMetadata(true));

        public IEnumerable<string> ListOfItems
        {
            get => (IEnumerable<string>)GetValue(ListOfItemsProperty);
            set => SetValue(ListOfItemsProperty, value);
        }

        /// <summary>
        /// The default empty list is one shared metadata instance for windows that never set the
        /// property; the constructor always assigns its own list.
        /// </summary>
        public static readonly DependencyProperty ListOfItemsProperty = DependencyProperty.Register(nameof(ListOfItems),
                                                                                                     typeof(IEnumerable<string>),
                                                                                                     typeof(WindowSelectSingleItemFromList),
                                                                                                     new UIPropertyMetadata(new List<string>()));

        public string ListSelection
        {
            get => (string)GetValue(ListSelectionProperty);
            set => SetValue(ListSelectionProperty, value);
        }

        public static readonly DependencyProperty ListSelectionProperty = DependencyProperty.Register(nameof(ListSelection),
                                                                                                      typeof(string),
                                                                                                      typeof(WindowSelectSingleItemFromList));

        /// <summary>
        /// Rebuilt on each read from the list box's current selection, converting each selected
        /// item with ToString. An empty selection gives an empty list.
        /// </summary>
        public List<string> ListSelections
        {
            get
            {
                var result = new List<string>();
                if (listBoxListOfItems.SelectedItems != null)
                {
                    foreach (object item in listBoxListOfItems.SelectedItems)
                    {
                        result.Add(item.ToString());
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// Select all items in the list, using the configured selection mode
        /// </summary>
        public void SelectAll()
        {
            // ListBox.SelectAll throws in Single mode, so the configured mode is applied first.
            // This therefore works only when ListBoxSelectionMode is Multiple or Extended.
            if (listBoxListOfItems.SelectionMode != ListBoxSelectionMode)
            {
                listBoxListOfItems.SelectionMode = ListBoxSelectionMode;
            }

            listBoxListOfItems.SelectAll();
        }

        /// <summary> Clear all selections </summary>
        public void SelectNone()
        {
            // Clears the list box's selection collection directly and leaves the selection mode
            // unchanged.
            listBoxListOfItems.SelectedItems.Clear();
        }

        public bool SelectAllOnLoad { get; set; }

        public bool IsCancelled { get; set; }

        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult requires a window opened with ShowDialog. False tells the
            // caller nothing was accepted, and IsCancelled stays true.
            DialogResult = false;
            Close();
        }

        private void buttonOk_Click(object sender, RoutedEventArgs e)
        {
            // Only a value strictly above the recommended one triggers the warning. Any answer
            // other than Yes leaves the window open with IsCancelled still true.
            if (MaxVerticalError > RCD_VERTICAL_ERROR_RECOMMENDED)
            {
                if (CommonLib.HelperCode.MessageBoxHelper.Show("Do you really want to accept low accuracy data?".@_() + Environment.NewLine +
                                                               "We strongly recommend you use a high accuracy setting.".@_() + " " +
                                                               "Low accuracy data should not be used for design - only for analysis.".@_(),
                                                               "Alert".@_(),
                                                               MessageBoxButton.YesNo,
                                                               MessageBoxImage.Exclamation) != MessageBoxResult.Yes)
                {
                    return;
                }
            }

            // IsCancelled is cleared before DialogResult is set, because setting DialogResult ends
            // the modal loop.
            IsCancelled  = false;
            DialogResult = true;
            Close();
        }

        private void buttonSelectAll_Click(object sender, RoutedEventArgs e)
        {
            SelectAll();
        }

        private void buttonSelectNone_Click(object sender, RoutedEventArgs e)
        {
            SelectNone();
        }
    }
}
