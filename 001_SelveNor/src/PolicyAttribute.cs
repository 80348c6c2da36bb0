/*
 * Marker attribute, usable once per interface, that carries no data.
 */
namespace SelveNor
{
    using System;

    [AttributeUsage(AttributeTargets.Interface, AllowMultiple = false)]
    public sealed class PolicyAttribute : Attribute
    {
    }
}
