using System.Xml.Serialization;
//Daily=0, Weekly=1, Monthly=2, Yearly=3
namespace PocketInformantLib
{
    public enum PIRecurrenceRuleEnum
    {
        /// <summary>
        /// An empty XML value maps to None, whose numeric value is -1.
        /// </summary>
        [XmlEnum("")]
        None =-1,
        [XmlEnum("0")]
        Daily=0,
        [XmlEnum("1")]
        Weekly =1,
        [XmlEnum("2")]
        Monthly = 2,
        [XmlEnum("3")]
        Yearly =3,
        // Names the add-in's controllers use for the same values.
        DAILY = Daily, WEEKLY = Weekly, MONTHLY = Monthly, YEARLY = Yearly,
        PIRecurrenceRuleDaily = Daily, PIRecurrenceRuleWeekly = Weekly, PIRecurrenceRuleMontly = Monthly, PIRecurrenceRuleYearly = Yearly,
    }
}
