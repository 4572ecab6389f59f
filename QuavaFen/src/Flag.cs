using System;

namespace QuavaFen
{
    /// <summary>
    /// A boolean that can only be raised through a disposable scope. The scope saves the old value,
    /// sets the flag true, and restores the old value on Dispose. Nested scopes therefore keep the
    /// flag true until the outermost one ends, and the optional action runs only when Dispose
    /// changes the flag back.
    /// </summary>
    public class Flag
    {
        bool Value;

        public class FlagInterlock : IDisposable
        {
            Flag flag;
            bool save;
            Action Action;
            public FlagInterlock(Flag flag, Action action = null)
            {
                this.flag = flag;
                this.save = flag.Value;
                flag.Value = true;
                this.Action = action;
            }

            public void Dispose()
            {
                // In normal use the flag is still true here, so Updated is true only when save was
                // false, which is the outermost scope. With two nested scopes, only the outer
                // Dispose runs its action.
                bool Updated = (flag.Value != save);
                flag.Value = save;
                if (this.Action != null && Updated)
                    this.Action();
            }
        }

        /// <summary>
        /// Meant for use with using, so that Dispose is reached even when an exception is thrown.
        /// </summary>
        public FlagInterlock Interlock(Action action = null)
        {
            return new FlagInterlock(this, action);
        }

        /// <summary>
        /// Lets a Flag be tested directly in an if statement. A null Flag throws
        /// NullReferenceException.
        /// </summary>
        public static implicit operator bool(Flag f)
        {
            return f.Value;
        }

        public override string ToString()
        {
            return Value.ToString();
        }
    }
}
