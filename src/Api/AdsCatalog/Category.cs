using System;
using System.ComponentModel.DataAnnotations;
using ProtoBuf;

namespace SoundFingerprinting.Alsavio.Api.AdsCatalog;

/// <summary>
/// Represents a category for an ad.
/// </summary>
[ProtoContract(SkipConstructor = true)]
public class Category : IEquatable<Category?>
{
    /// <summary>
    /// Initializes a new instance of the <see cref="Category"/> class.
    /// </summary>
    /// <param name="id">Category id.</param>
    /// <param name="parent">Parent category.</param>
    /// <param name="name">Category name.</param>
    public Category(int id, Category? parent, string name)
    {
        Id = id;
        Parent = parent;
        Name = name;
    }

    /// <summary>
    /// Gets category Id.
    /// </summary>
    [Required]
    [ProtoMember(1)]
    public int Id { get; }

    /// <summary>
    /// Gets category parent.
    /// </summary>
    [ProtoMember(2)]
    public Category? Parent { get; }

    /// <summary>
    /// Gets category name.
    /// </summary>
    [Required]
    [ProtoMember(3)]
    public string Name { get; }

    /// <summary>
    /// Determines whether the other category is equal to this.
    /// </summary>
    /// <param name="other">Other category.</param>
    /// <returns>Indicates equality.</returns>
    public bool Equals(Category? other)
    {
        if (other == null)
        {
            return false;
        }

        if (ReferenceEquals(this, other))
        {
            return true;
        }

        return Id == other.Id;
    }

    /// <summary>
    /// Compares an object to this.
    /// </summary>
    /// <param name="obj">Object to compare.</param>
    /// <returns>Indicates equality between an object and this.</returns>
    public override bool Equals(object? obj)
    {
        if (obj == null)
        {
            return false;
        }

        if (ReferenceEquals(this, obj))
        {
            return true;
        }

        if (obj.GetType() != GetType())
        {
            return false;
        }

        return Equals((Category)obj);
    }

    /// <summary>
    /// Gets unique hash representation of the object.
    /// </summary>
    /// <returns>Hash code.</returns>
    public override int GetHashCode() => Id.GetHashCode();

    /// <summary>
    /// Overrides to string.
    /// </summary>
    /// <returns>String representation.</returns>
    public override string ToString() => $"Category[Id={Id},Name={Name}]";
}
