using System.Xml.Serialization;

namespace PocketInformantLib
{
    /// <summary>
    /// XML codes are 0 to 2, the same as the values.
    /// </summary>
    public enum PIEventStatusEnum
    {
        [XmlEnum("0")]
        Confirmed = 0,
        [XmlEnum("1")]
        Tentative = 1,
        [XmlEnum("2")]
        Canceled = 2,
        // Names the add-in's controllers use for the same values.
        CONFIRMED = Confirmed, TENTATIVE = Tentative, CANCELED = Canceled,
    }
}
