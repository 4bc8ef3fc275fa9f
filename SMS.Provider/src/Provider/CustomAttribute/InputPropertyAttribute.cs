using System;

namespace SMS.Provider.CustomAttribute
{
    /// <summary>
    /// Marks a provider setting as an input: its order, property name, type name and label.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class InputPropertyAttribute : Attribute
    {
        public InputPropertyAttribute(int order, string name, string type, string displayName = null)
        {
            Order = order;
            Name = name;
            Type = type;
            DisplayName = displayName ?? name;
        }

        public int Order { get; }

        public string Name { get; }

        public string Type { get; }

        public string DisplayName { get; }
    }
}
