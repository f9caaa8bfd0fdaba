namespace CommonWindows
{
    /// <summary>
    /// A row of WindowListBoxWithButton's table: a name with its current and its new value.
    /// </summary>
    public class ColumnCurrentAndNewData
    {
        public ColumnCurrentAndNewData(string name, string current, string @new)
        {
            Name = name;
            Current = current;
            New = @new;
        }

        public string Name { get; }

        public string Current { get; }

        public string New { get; }
    }
}
