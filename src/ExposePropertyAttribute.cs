using System;

namespace prinevia.runtime
{
    /// <summary>
    /// Marks a property to show in the inspector like a serialized field.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ExposePropertyAttribute : Attribute
    {
    }
}
