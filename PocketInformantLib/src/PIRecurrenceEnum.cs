using System.Xml.Serialization;

//Repeating=0, Regenerating=1, Restarting=2, RepeatWithParent=3
namespace PocketInformantLib
{
    /// <summary>
    /// XML codes are 0 to 3, the same as the numeric values.
    /// </summary>
    public enum PIRecurrenceEnum
    {
        [XmlEnum("0")]
        Repeating = 0,
        [XmlEnum("1")]
        Regenerating=1,
        [XmlEnum("2")]
        Restarting=2,
        [XmlEnum("3")]
        RepeatWithParent=3,
        // Names the add-in's controllers use for the same values.
        PIRecurrenceFixed = Repeating, PIRecurrenceRegeneration = Regenerating,
    }
}
