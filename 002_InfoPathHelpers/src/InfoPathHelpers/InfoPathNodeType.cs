// ReSharper disable CheckNamespace
namespace InfoPathHelpers
{
    /// <summary>
    /// Four values, Element through ChoiceGroup, numbered 0 to 3.
    /// </summary>
    public enum InfoPathNodeType
    {
        Element,
        Attribute,
        Group,
        ChoiceGroup
    }
}
