using System;

namespace Xamarin.InsightsCore.Xamarin.InsightsCore.Attributes
{
    /// <summary>
    /// Keeps a property or field out of TinyJson's output.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    internal class JsonIgnore : Attribute
    {
    }

    /// <summary>
    /// Marks a member as belonging to the collection types in IgnoredType, a set of bit flags;
    /// TinyJson leaves it out while any of them is set in Device.DisabledCollectionTypes.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    internal class JsonFieldType : Attribute
    {
        public JsonFieldType(int ignoredType)
        {
            IgnoredType = ignoredType;
        }

        public int IgnoredType { get; }
    }
}
