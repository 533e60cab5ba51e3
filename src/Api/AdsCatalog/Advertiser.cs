using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using ProtoBuf;

namespace SoundFingerprinting.Alsavio.Api.AdsCatalog;

/// <summary>
/// Represents an Advertiser model.
/// </summary>
[ProtoContract(SkipConstructor = true)]
public class Advertiser
{
    /// <summary>
    /// Initializes a new instance of the <see cref="Advertiser"/> class.
    /// </summary>
    /// <param name="id">Advertiser id.</param>
    /// <param name="name">Advertiser name.</param>
    /// <param name="description">Description.</param>
    /// <param name="logoUrl">Logo URL.</param>
    /// <param name="phoneNumbers">Phone numbers.</param>
    /// <param name="inserted">Inserted in UTC.</param>
    /// <param name="parent">Parent advertiser name.</param>
    /// <param name="websites">Websites associated with advertiser.</param>
    /// <param name="children">Children of the advertiser.</param>
    public Advertiser(int id, string name, string description, string logoUrl, IEnumerable<string> phoneNumbers, DateTime inserted, string parent, IEnumerable<string> websites, IEnumerable<string> children)
    {
        Name = name;
        Description = description;
        LogoUrl = logoUrl;
        PhoneNumbers = phoneNumbers;
        Inserted = inserted;
        Parent = parent;
        Websites = websites;
        Children = children;
        Id = id;
    }

    /// <summary>
    /// Gets advertiser id.
    /// </summary>
    [Required]
    [ProtoMember(1)]
    public int Id { get; }
    
    /// <summary>
    /// Gets advertiser name.
    /// </summary>
    [Required]
    [ProtoMember(2)]
    public string Name { get; }

    /// <summary>
    /// Gets advertiser description.
    /// </summary>
    [ProtoMember(3)]
    public string Description { get; }

    /// <summary>
    /// Gets advertiser logo url.
    /// </summary>
    [ProtoMember(4)]
    public string? LogoUrl { get; }

    /// <summary>
    /// Gets phone numbers.
    /// </summary>
    [ProtoMember(5)]
    public IEnumerable<string> PhoneNumbers { get; }

    /// <summary>
    /// Gets date when the ad was inserted in UTC.
    /// </summary>
    [Required]
    [ProtoMember(6)]
    public DateTime Inserted { get; }

    /// <summary>
    /// Gets parent advertiser name.
    /// </summary>
    [ProtoMember(7)]
    public string? Parent { get; }

    /// <summary>
    /// Gets advertiser websites.
    /// </summary>
    [ProtoMember(8)]
    public IEnumerable<string> Websites { get; }

    /// <summary>
    /// Gets advertiser children.
    /// </summary>
    [ProtoMember(9)]
    public IEnumerable<string> Children { get; }

    /// <summary>
    /// Determines whether the advertiser is a parent advertiser.
    /// </summary>
    /// <returns><c>true</c> when advertiser is a parent, <c>false</c> otherwise.</returns>
    public bool IsParentAdvertiser() => Children != null && Children.Any();

    /// <summary>
    /// Determines whether two advertisers are in a parent/child relationship given that names are unique.
    /// </summary>
    /// <param name="advertiser">Advertiser to compare with.</param>
    /// <param name="child">Child among the two, if any.</param>
    /// <returns><c>true</c> indicates the advertisers are in a parent child relationship and <paramref name="child"/> is set properly.</returns>
    public bool InParentChildRelationship(Advertiser advertiser, out Advertiser? child)
    {
        child = default;
        if (Parent == advertiser.Name || advertiser.Parent == Name)
        {
            child = Parent == advertiser.Name ? this : advertiser;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Implicit to string conversion.
    /// </summary>
    /// <returns>Advertiser summary.</returns>
    public override string ToString() => $"Advertiser:[Id={Id},Name={Name}]";
}
