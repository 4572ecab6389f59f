/*
 * Property-change event args that carry a Persistent flag, plus setters that store a new value
 * only when it differs, run an optional callback, and then report the change through a
 * PropertyChangedRaiser delegate.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace DrateVik
{
    public class PropertyChangedExEventArgs : PropertyChangedEventArgs
    {
        public PropertyChangedExEventArgs([CallerMemberName] string propertyName = null, bool persistent = true) : base(propertyName)
        {
            this.Persistent = persistent;
        }

        public virtual bool Persistent { get; }

        public static bool SetProperty<T>(PropertyChangedRaiser raiser, ref T field, T value, [CallerMemberName] string propertyName = null, bool persistent = true, System.Action act = null)
        {
            // Default equality uses Equals, so equal but distinct objects count as unchanged and
            // return false.
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            
            field = value;
            
            // The callback runs after the store and before notification, so it sees the new value.
            act?.Invoke();
            raiser(propertyName, persistent );
            
            return true;
        }

        public static bool SetProperty<T>(PropertyChangedRaiser raiser, T propValue, System.Action<T> setProp, T value, [CallerMemberName] string propertyName = null, bool persistent = true, System.Action act = null)
        {
            // Reference equality only; a value-type T is boxed twice here, so the comparison is
            // false and the setter always runs.
            if (ReferenceEquals(propValue, value)) return false;
            

            setProp(value);

            act?.Invoke();
            raiser(propertyName, persistent);
            
            return true;
        }

        
        public delegate void PropertyChangedRaiser(string propertyName, bool persistent);

    }
}
