using System;

namespace calmeVik.Models
{
    /// <summary>
    /// The label shown for an enum value; Protocol.GetStringValue reads it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class StringValueAttribute : Attribute
    {
        public StringValueAttribute(string value)
        {
            Value = value;
        }

        public string Value { get; private set; }
    }
}
