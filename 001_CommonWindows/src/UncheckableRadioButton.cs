using System.Windows.Controls;

namespace CommonWindows
{
    /// <summary>
    /// A radio button that a second click unchecks.
    /// </summary>
    public class UncheckableRadioButton : RadioButton
    {
        protected override void OnToggle()
        {
            if (IsChecked == true)
                IsChecked = false;
            else
                base.OnToggle();
        }
    }
}
