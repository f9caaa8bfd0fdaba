using System;
using System.Collections.Generic;

namespace ScriptableActions
{
    /// <summary>
    /// Runs UndoableActions and keeps the ones that did work, so they can be undone and redone in
    /// order. A new action clears what was undone. The log lists, in order, the script of every
    /// action run, undone and redone.
    /// </summary>
    public class UndoManager
    {
        private readonly Stack<UndoableAction> _undo = new Stack<UndoableAction>();
        private readonly Stack<UndoableAction> _redo = new Stack<UndoableAction>();
        private readonly List<string> _log = new List<string>();

        /// <summary>
        /// Raised after anything ran, was undone or redone, and after Reset.
        /// </summary>
        public event EventHandler Changed;

        public bool CanUndo => _undo.Count > 0;

        public bool CanRedo => _redo.Count > 0;

        /// <summary>
        /// The scripts of the actions run, undone ("Undo ...") and redone ("Redo ..."), oldest first.
        /// </summary>
        public IReadOnlyList<string> Log => _log;

        /// <summary>
        /// Executes the action. When it did work it can be undone, and what was undone before can no
        /// longer be redone. Returns what Execute returned.
        /// </summary>
        public bool Run(UndoableAction action)
        {
            if (action == null)
                throw new ArgumentNullException(nameof(action));

            if (!action.Execute())
                return false;

            _undo.Push(action);
            _redo.Clear();
            _log.Add(action.Script);
            Changed?.Invoke(this, EventArgs.Empty);
            return true;
        }

        /// <summary>
        /// Undoes the latest action still done. An action whose Undo did no work is dropped, as there
        /// is nothing to redo. False when there was nothing to undo or the undo did no work.
        /// </summary>
        public bool Undo()
        {
            if (_undo.Count == 0)
                return false;

            var action = _undo.Pop();
            var undone = action.Undo();
            if (undone)
            {
                _redo.Push(action);
                _log.Add("Undo " + action.Script);
            }
            Changed?.Invoke(this, EventArgs.Empty);
            return undone;
        }

        /// <summary>
        /// Executes the latest undone action again. An action that then does no work is dropped.
        /// False when there was nothing to redo or it did no work.
        /// </summary>
        public bool Redo()
        {
            if (_redo.Count == 0)
                return false;

            var action = _redo.Pop();
            var redone = action.Execute();
            if (redone)
            {
                _undo.Push(action);
                _log.Add("Redo " + action.Script);
            }
            Changed?.Invoke(this, EventArgs.Empty);
            return redone;
        }

        /// <summary>
        /// Forgets every action to undo and redo (e.g. when another project is opened, or when the
        /// layers changed in a way the recorded actions no longer fit). The log is kept.
        /// </summary>
        public void Reset()
        {
            _undo.Clear();
            _redo.Clear();
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }
}
