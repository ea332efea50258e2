/*
 * Defines a product category with a name, an optional secondary-language name and a description.
 */
namespace GarteRio.Core;

/// <summary>Product grouping.</summary>
public class Category : SyncEntity
{
    /// <summary>
    /// Starts as an empty string, so a new category's name is never null.
    /// </summary>
    public string Name { get; set; } = "";
    /// <summary>Secondary-language (Urdu/Arabic) name.</summary>
    public string? NameAr { get; set; }
    public string? Description { get; set; }
}
