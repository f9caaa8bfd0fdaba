using System;
using System.Collections;
using System.Globalization;
using System.Linq;

namespace ScriptableActions
{
    /// <summary>
    /// An edit the user can undo and redo. Execute does the work (again, on a redo) and Undo takes
    /// it back; each returns false when it did no work. The constructor records the call as a
    /// script line, e.g. <c>MoveVertex(layer=#12, vertex=3, feature=0, x=1.5, y=2)</c>, for the
    /// action log. An UndoManager runs the actions and keeps them for undo and redo.
    /// </summary>
    public abstract class UndoableAction
    {
        /// <summary>
        /// The script line of this action, set by the constructor through FormatScript.
        /// </summary>
        protected string _Script;

        /// <summary>
        /// True once SetUndoData has given the state to restore on undo; Execute then keeps it.
        /// </summary>
        protected bool _undoDataSet;

        /// <summary>
        /// The script line of this action.
        /// </summary>
        public string Script => _Script ?? GetType().Name + "()";

        /// <summary>
        /// The collection the action works on (null when it works on a single layer).
        /// </summary>
        public object TargetCollection { get; set; }

        /// <summary>
        /// The layer or other item the action works on, where known.
        /// </summary>
        public object TargetItem { get; set; }

        /// <summary>
        /// Further detail of the target, e.g. the index of the vertex moved.
        /// </summary>
        public object TargetData { get; set; }

        public bool UndoDataSet
        {
            get => _undoDataSet;
            set => _undoDataSet = value;
        }

        /// <summary>
        /// Does the work. False when there was nothing to do.
        /// </summary>
        public abstract bool Execute();

        /// <summary>
        /// Takes back what Execute did. False when there was nothing to take back.
        /// </summary>
        public abstract bool Undo();

        /// <summary>
        /// Replaces the state Undo restores, for an action that is recorded only after the change
        /// it stands for has been shown (e.g. at the end of a drag). Actions without such state
        /// ignore it.
        /// </summary>
        public virtual void SetUndoData(object data)
        {
        }

        /// <summary>
        /// The script line: the action's name and each argument as name=value, paired by position.
        /// Layers and other numbered objects are written as #Id, lists as [a, b], text quoted.
        /// </summary>
        protected string FormatScript(string[] argumentNames, params object[] values)
        {
            var names = argumentNames ?? new string[0];
            var args = values ?? new object[0];
            var parts = new string[args.Length];
            for (int i = 0; i < args.Length; i++)
            {
                var value = formatValue(args[i]);
                parts[i] = i < names.Length ? names[i] + "=" + value : value;
            }
            return GetType().Name + "(" + string.Join(", ", parts) + ")";
        }

        private static string formatValue(object value)
        {
            switch (value)
            {
                case null:
                    return "null";
                case string text:
                    return "\"" + text.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
                case bool flag:
                    return flag ? "true" : "false";
                case IdHandler item:
                    return "#" + item.Id.ToString(CultureInfo.InvariantCulture);
                case Enum enumValue:
                    return enumValue.ToString();
                case double number:
                    return number.ToString("R", CultureInfo.InvariantCulture);
                case IFormattable formattable:
                    return formattable.ToString(null, CultureInfo.InvariantCulture);
                case IEnumerable items:
                    return "[" + string.Join(", ", items.Cast<object>().Select(formatValue)) + "]";
                default:
                    return value.ToString();
            }
        }
    }
}
