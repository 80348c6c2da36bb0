/*
 * Result wrapper that tells "nothing found" apart from a found value that may itself be null, and
 * carries a description of where the value came from.
 */
using System.Diagnostics.CodeAnalysis;

namespace SelveNor {
    [SuppressMessage("Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes", 
        Justification="By design")]
    public struct ValueSet<T> : IHasValue, IHasSourceInfo {
        public T Value { get; set; }

        /// <summary>
        /// Only the two-argument constructor sets this, so default(ValueSet&lt;T&gt;) has HasValue
        /// false, a null SourceInfo and the default Value.
        /// </summary>
        public bool HasValue { get; private set; }

        public object SourceInfo { get; private set; }

        public ValueSet(T value, object sourceInfo) : this() {
            HasValue = true;
            Value = value;
            SourceInfo = sourceInfo;
        }

        public override string ToString() {
            return HasValue ? Value == null ? "(null)" : Value.ToString() : "(no value)";
        }

        public T GetValueOrDefault(T defaultValue) {
            return HasValue ? Value : defaultValue;
        }

        /// <summary>
        /// The explicit interface member lets callers read the value as object without knowing T.
        /// </summary>
        object IHasValue.Value {
            get { return Value; }
        }
    }
}
