using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace CommonWindows
{
    /// <summary>
    /// The recent projects of a menu: placed as a separator in a menu item, it lists the most recent
    /// files below itself whenever that menu opens, newest first, and raises MenuClick with the path of
    /// the one chosen. The list is kept in the user's local application data folder.
    /// </summary>
    public class RecentFileList : Separator
    {
        private static readonly string _listFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TorvoRix", "RecentFiles.txt");

        private readonly List<MenuItem> _items = new List<MenuItem>();
        private MenuItem _menu;

        public RecentFileList()
        {
            Loaded += (s, e) => attach();
            Unloaded += (s, e) => detach();
        }

        public class MenuClickEventArgs : EventArgs
        {
            public MenuClickEventArgs(string filepath)
            {
                Filepath = filepath;
            }

            public string Filepath { get; }
        }

        public event EventHandler<MenuClickEventArgs> MenuClick;

        public int MaxNumberOfFiles { get; set; } = 9;

        /// <summary>The files, newest first.</summary>
        public List<string> RecentFiles
        {
            get
            {
                try
                {
                    return File.Exists(_listFile)
                               ? File.ReadAllLines(_listFile).Where(l => !string.IsNullOrWhiteSpace(l)).Take(MaxNumberOfFiles).ToList()
                               : new List<string>();
                }
                catch (IOException)
                {
                    return new List<string>();
                }
            }
        }

        /// <summary>Puts the file at the top of the list.</summary>
        public void InsertFile(string path)
        {
            save(new[] { path }.Concat(RecentFiles.Where(f => !string.Equals(f, path, StringComparison.OrdinalIgnoreCase))));
        }

        public void RemoveFile(string path)
        {
            save(RecentFiles.Where(f => !string.Equals(f, path, StringComparison.OrdinalIgnoreCase)));
        }

        private void save(IEnumerable<string> files)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_listFile));
                File.WriteAllLines(_listFile, files.Take(MaxNumberOfFiles));
            }
            catch (IOException)
            {
                // The list is a convenience; failing to keep it must not stop the program.
            }
            catch (UnauthorizedAccessException)
            {
            }

            refresh();
        }

        private void attach()
        {
            _menu = Parent as MenuItem;
            if (_menu != null)
                _menu.SubmenuOpened += menu_SubmenuOpened;
            refresh();
        }

        private void detach()
        {
            if (_menu != null)
                _menu.SubmenuOpened -= menu_SubmenuOpened;
            _menu = null;
        }

        private void menu_SubmenuOpened(object sender, RoutedEventArgs e)
        {
            refresh();
        }

        /// <summary>Replaces the listed items with the current list; the separator hides when it is empty.</summary>
        private void refresh()
        {
            var files = RecentFiles;
            Visibility = files.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            if (_menu == null)
                return;

            foreach (var item in _items)
                _menu.Items.Remove(item);
            _items.Clear();

            var index = _menu.Items.IndexOf(this);
            for (var i = 0; i < files.Count; i++)
            {
                var path = files[i];
                var item = new MenuItem { Header = $"_{i + 1} {path.Replace("_", "__")}", ToolTip = path };
                item.Click += (s, e) => MenuClick?.Invoke(this, new MenuClickEventArgs(path));
                _menu.Items.Insert(index + 1 + i, item);
                _items.Add(item);
            }
        }
    }
}
