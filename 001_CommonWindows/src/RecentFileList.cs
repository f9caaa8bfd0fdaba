using System.Windows.Controls;

namespace CommonWindows
{
    /// <summary>
    /// The place of the recent projects in the File menu.
    /// </summary>
    public class RecentFileList : Separator
    {
    }
}
