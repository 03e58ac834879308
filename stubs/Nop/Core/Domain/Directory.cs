// Stand-in for nopCommerce's Nop.Core.Domain.Directory, written from the plug-in's calls.
using Nop.Core.Configuration;

namespace Nop.Core.Domain.Directory;

public partial class Currency : BaseEntity
{
    public string Name { get; set; }
    public string CurrencyCode { get; set; }
    public decimal Rate { get; set; }
    public string DisplayLocale { get; set; }
    public string CustomFormatting { get; set; }
    public bool Published { get; set; }
    public int DisplayOrder { get; set; }
    public DateTime CreatedOnUtc { get; set; }
    public DateTime UpdatedOnUtc { get; set; }
    public int RoundingTypeId { get; set; }

    public RoundingType RoundingType
    {
        get => (RoundingType)RoundingTypeId;
        set => RoundingTypeId = (int)value;
    }
}

/// <summary>
/// nopCommerce's RoundingType has more members, such as Rounding005Down and Rounding1, which this
/// stub omits. Any other RoundingTypeId reads back here as an unnamed value.
/// </summary>
public enum RoundingType
{
    Rounding001 = 0,
    Rounding005Up = 10
}

public partial class CurrencySettings : ISettings
{
    public int PrimaryStoreCurrencyId { get; set; }
    public int PrimaryExchangeRateCurrencyId { get; set; }
}

public partial class Country : BaseEntity
{
    public string Name { get; set; }
    public string TwoLetterIsoCode { get; set; }
    public string ThreeLetterIsoCode { get; set; }
    public bool Published { get; set; }
    public int DisplayOrder { get; set; }
}

public partial class StateProvince : BaseEntity
{
    public int CountryId { get; set; }
    public string Name { get; set; }
    public string Abbreviation { get; set; }
    public bool Published { get; set; }
    public int DisplayOrder { get; set; }
}

public partial class MeasureWeight : BaseEntity
{
    public string Name { get; set; }
    public string SystemKeyword { get; set; }
    public decimal Ratio { get; set; }
    public int DisplayOrder { get; set; }
}

public partial class MeasureSettings : ISettings
{
    public int BaseWeightId { get; set; }
}
