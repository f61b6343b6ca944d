using System.Xml.Serialization;
namespace PocketInformantLib
{
    /// <summary>
    /// XML codes are the decimal value, 0 to 6.
    /// </summary>
    public enum PIAlarmActionEnum
    {
        [XmlEnum("0")]
        Display = 0,
        [XmlEnum("1")]
        Email = 1,
        [XmlEnum("2")]
        Procedure = 2,
        [XmlEnum("3")]
        Sound = 3,
        [XmlEnum("4")]
        SMS = 4,
        [XmlEnum("5")]
        None = 5,
        [XmlEnum("6")]
        All = 6,
        // Names the add-in's controllers use for the same values.
        CUSTOM = Display,
    }
}
