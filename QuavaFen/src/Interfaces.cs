using System;
using System.Collections.Generic;

namespace QuavaFen {
    /// <summary> a named settings store </summary>
    public interface IStringsHolder {
        string this[string name] { get; set; }
        void Save();
    }

    /// <summary> one settings string </summary>
    public interface IStringHolder {
        string Value { get; set; }
        void Save();
    }

    /// <summary> an owner told when a part of it changes </summary>
    public interface ISubChange {
        void OnSubChange(object sender, string propertyName);
    }

    /// <summary> an item shown expanded in a property grid, under its DisplayName </summary>
    public interface IExpandableElement {
        string DisplayName { get; }
    }

    /// <summary> an IEqualityComparer from a lambda; the hash is constant, so every pair reaches the lambda </summary>
    public class LambdaComparer<T> : IEqualityComparer<T> {
        readonly Func<T, T, bool> Comparer;

        /// <summary>
        /// The lambda is called for every comparison a set or dictionary makes.
        /// </summary>
        public LambdaComparer(Func<T, T, bool> comparer) {
            Comparer = comparer;
        }

        public bool Equals(T a, T b) => Comparer(a, b);
        /// <summary>
        /// A constant hash puts every item in one bucket. Lookups become linear, but equality rests
        /// on the lambda alone, which must be symmetric and consistent.
        /// </summary>
        public int GetHashCode(T obj) => 0;
    }
}
