// Stand-in for the Extended WPF Toolkit's property-grid attributes (Xceed.Wpf.Toolkit, not on the
// project's NuGet feed). Only the two attributes the sources put on properties: the order of a
// property in the grid, and "show this value's members expanded".
using System;

namespace Xceed.Wpf.Toolkit.PropertyGrid.Attributes
{
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public class PropertyOrderAttribute : Attribute
    {
        public int Order { get; private set; }

        public PropertyOrderAttribute(int order)
        {
            Order = order;
        }
    }

    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public class ExpandableObjectAttribute : Attribute
    {
    }
}
