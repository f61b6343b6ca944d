using System.Xml.Serialization;
//NeedsAction=0, Accepted=1, Declined=2, Tentative=3
namespace PocketInformantLib
{
    /// <summary>
    /// XML codes are the decimal value, 0 to 3.
    /// </summary>
    public enum PIAttendeeStatusEnum
    {
        [XmlEnum("0")]
        NeedsAction = 0,
        [XmlEnum("1")]
        Accepted = 1,
        [XmlEnum("2")]
        Declined = 2,
        [XmlEnum("3")]
        Tentative = 3,
        // Names the add-in's controllers use for the same values.
        NEEDS_ACTION = NeedsAction, CONFIRMED = Accepted, CANCELED = Declined, TENTATIVE = Tentative,
    }
}
