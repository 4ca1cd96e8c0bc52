using System;

namespace Seldalix
{
    /// <summary>
    /// Marks a property with the name it should use in a query string; only properties can carry
    /// this attribute.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class QueryStringAttribute : Attribute
    {
        public string Name { get; private set; }
        public QueryStringAttribute(string name)
        {
            Name = name;
        }
    }
}
