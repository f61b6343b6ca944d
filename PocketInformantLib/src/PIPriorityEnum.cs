using System.Xml.Serialization;
// None=0, Top=1, High=5, Medium=10, Low=15
namespace PocketInformantLib
{
    /// <summary>
    /// The values have gaps: 0, 1, 5, 10, 15. Any other code fails to deserialize.
    /// </summary>
    public enum PIPriorityEnum
    {
        [XmlEnum("0")]
        None = 0,
        [XmlEnum("1")]
        Top = 1,
        [XmlEnum("5")]
        High = 5,
        [XmlEnum("10")]
        Medium =10,
        [XmlEnum("15")]
        Low =15,
        // Names the add-in's controllers use for the same values.
        PIPriorityNone = None, PIPriorityHigh = High, PIPriorityNormal = Medium, PIPriorityLow = Low,
    }
}
