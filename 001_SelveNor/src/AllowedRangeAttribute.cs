/*
 * Marks a property with an unsigned minimum, maximum and default value for code that reads these
 * attributes.
 */
using System;

namespace SelveNor {
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class AllowedRangeAttribute : Attribute {
        public uint Min { get; set; }

        public uint Max { get; set; }

        public uint DefaultValue { get; set; }

    }
}
