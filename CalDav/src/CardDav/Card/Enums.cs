/*
 * Holds three address-type enums with power-of-two values. The delivery and web address types are
 * marked Flags so their values combine; for example, Home | Preferred on a web address gives 1 +
 * 16 = 17.
 */
using System;

namespace CardDav.Card
{

    public enum EmailAddressType_enum
    {
        NotSpecified = 0,
        Preferred = 1,
        Internet = 2,
        X400 = 4,
    }
    [System.Flags]
    public enum DeliveryAddressType_enum
    {
        NotSpecified = 0,
        Preferred = 1,
        Domestic = 2,
        Ineternational = 4,
        Postal = 8,
        Parcel = 16,
        Home = 32,
        Work = 64,
        Other = 128
    }
    [System.Flags]
    public enum WebAddressType_enum
    {
        NotSpecified = 0,
        Home = 1,
        Work = 2,
        Other = 4,
        Email = 8,
        Preferred = 16
    }
}
