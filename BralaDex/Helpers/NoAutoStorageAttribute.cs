/*
 * Marker attribute for classes and properties; it carries no data and no behavior.
 */
namespace BralaDex.Helpers
{
    using System;

    [AttributeUsage( AttributeTargets.Class | AttributeTargets.Property)]
    public class NoAutoStorageAttribute : Attribute
    {
    }
}
