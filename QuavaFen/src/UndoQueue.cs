using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml.Linq;

namespace QuavaFen
{
    /// <summary>
    /// Framework for undoing/redoing arbitrary changes to a document. Basically,
    /// we maintain a stack of document States - each holding all that was needed to reconstruct a
    /// particular version of the document. These States are filled in before/after changes.
    /// </summary>
    // https://stackoverflow.com/questions/899929/xml-equality-what-is-a-good-solution-for-xmldiff
    // https://stackoverflow.com/questions/17843622/diff-algorithm-for-xml
    public class UndoState
    {
        public XElement Doc, Selection;
        public bool Changed;
        public uint Generation;
    }

    /// <summary>
    /// CurrentState is the document as it stands now and sits in neither list. UndoList holds older
    /// states, oldest first. RedoList holds newer states, nearest first. CurrentState stays null
    /// until ResetUndoState runs, so AddUndo, DoUndo and DoRedo all need that call first.
    /// </summary>
    public class UndoQueue
    {
        private readonly IUndoClient Client;
        public UndoState CurrentState { get; protected set; }
        private readonly List<UndoState> UndoList = new List<UndoState>(), RedoList = new List<UndoState>();
        private int _UndoLevels = 10;

        public UndoQueue(IUndoClient client)
        {
            Client = client;
        }

        [SerializableProperty]
        [DefaultValue(10)]
        public int UndoLevels
        {
            get => _UndoLevels;
            set
            {
                if (_UndoLevels == value)
                    return;
                // The range is 0 to 10 inclusive. 0 is allowed and means AddUndo keeps no undo
                // states at all.
                if (value < 0 || value > 10)
                    throw new System.ArgumentException("must be a value between 0 and 10");
                _UndoLevels = value;
            }
        }

        public void AddUndo()
        {
            // The outgoing state keeps the document's modified flag as it is now, so undoing back
            // to it restores that flag.
            CurrentState.Changed = Client.DocChanged;
            UndoList.Add(CurrentState);
            // Trimming from the front drops the oldest states. With UndoLevels 10, an 11th AddUndo
            // discards the first state pushed.
            while (UndoList.Count > UndoLevels)
                UndoList.RemoveAt(0);
            Client.DocChanged = true;
            CurrentState = Client.SaveUndo();
            // Any new change discards the redo branch.
            RedoList.Clear();
        }

        // called after doc has been saved but doesn't clear modified flag, 
        // so we need to remember that in case of an undo.
        public void SetSavedUndoState()
        {
            // The file on disk now matches none of the stored states. Each one is flagged as
            // changed, so undoing or redoing to it shows the document as modified.
            UndoList.ForEach(i => i.Changed = true);
            RedoList.ForEach(i => i.Changed = true);
        }

        // called after doc has been saved to disk and modified flag has been cleared.
        public void ResetUndoState()
        {
            // The fresh state is captured before the lists are emptied. It becomes the only state,
            // with nothing left to undo or redo.
            CurrentState = Client.SaveUndo();
            UndoList.Clear();
            RedoList.Clear();
            Client.DocChanged = false;
        }

        private void LoadUndoState(UndoState state)
        {
            CurrentState = state;
            Client.LoadUndo(state);
            Client.DocChanged = state.Changed;
        }

        public void DoUndo()
        {
            // DoUndoEnable must be true first, because Last throws InvalidOperationException on an
            // empty UndoList.
            CurrentState.Changed = Client.DocChanged;
            // Inserting at the front keeps RedoList nearest-first, so the next DoRedo returns to
            // this state.
            RedoList.Insert(0, CurrentState);
            var state = UndoList.Last();
            UndoList.Remove(state);
            LoadUndoState(state);
        }

        public bool DoUndoEnable => UndoList.Count > 0;

        public void DoRedo()
        {
            CurrentState.Changed = Client.DocChanged;
            UndoList.Add(CurrentState);
            // DoRedoEnable must be true first, because First throws on an empty RedoList.
            var state = RedoList.First();
            RedoList.Remove(state);
            LoadUndoState(state);
        }

        public bool DoRedoEnable => RedoList.Count > 0;

        // for specialized use cases where data needs to be restored to a previous
        // document state without requiring the changes to be kept.

        public UndoState GetState()
        {
            // Null means there is nothing to undo. RestoreState takes null as "clear the undo
            // list".
            if (UndoList.Count == 0)
                return null;
            return UndoList.Last();
        }

        public void RestoreState(UndoState state)
        {
            if (state == null)
            {
                UndoList.Clear();
                return;
            }
            // States are compared by reference. If the given state is not in the list, the whole
            // list empties. CurrentState, RedoList and the document are left as they are.
            for (; UndoList.Count > 0 && UndoList.Last() != state;)
                UndoList.Remove(UndoList.Last());
        }
    }
}
