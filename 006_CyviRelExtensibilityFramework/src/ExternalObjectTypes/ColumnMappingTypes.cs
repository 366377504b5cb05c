using CyviRel.Extensibility.ExternalObjectTypes;

namespace CyviRel.Extensibility.Framework.ExternalObjectTypes
{
    /// <summary>
    /// Mapping types offered for a column of an object type; the numbers are those of <see cref="ColumnMappingType"/>.
    /// </summary>
    public enum ObjectTypeColumnMappingType
    {
        Ignore = ColumnMappingType.Ignore,
        Property = ColumnMappingType.Property,
        ObjectId = ColumnMappingType.ObjectId,
        Owner = ColumnMappingType.Owner
    }

    /// <summary>
    /// Mapping types offered for a column of a value list; the numbers are those of <see cref="ColumnMappingType"/>.
    /// </summary>
    public enum ValueListColumnMappingType
    {
        Ignore = ColumnMappingType.Ignore,
        ObjectId = ColumnMappingType.ObjectId,
        NameOrTitle = ColumnMappingType.NameOrTitle,
        Owner = ColumnMappingType.Owner,
        Parent = ColumnMappingType.Parent
    }
}
