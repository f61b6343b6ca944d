/*
 * Defines the action states a task can carry. XmlEnum makes XmlSerializer read and write each
 * named state as its number in text, from "-1" for Unknown up to "11". The closing aliases reuse
 * those values under the names the add-in's controllers use.
 */
using System.Xml.Serialization;
namespace PocketInformantLib
{
    public enum PIActionEnum
    {
        /// <summary>
        /// Unknown takes -1 so it stays distinct from None, which is 0.
        /// </summary>
        [XmlEnum("-1")]
        Unknown = -1,
        [XmlEnum("0")]
        None = 0,
        [XmlEnum("1")]
        NextAction = 1,
        [XmlEnum("2")]
        Active = 2,
        [XmlEnum("3")]
        Planning = 3,
        [XmlEnum("4")]
        Delegated = 4,
        [XmlEnum("5")]
        Waiting = 5,
        [XmlEnum("6")]
        Hold = 6,
        [XmlEnum("7")]
        Postponed = 7,
        [XmlEnum("8")]
        Someday = 8,
        [XmlEnum("9")]
        Canceled = 9,
        [XmlEnum("10")]
        Reference = 10,
        [XmlEnum("11")]
        NotUsed0 = 11,
        // Names the add-in's controllers use for the same values.
        PIActionEnumNone = None, PIActionEnumNextAction = NextAction, PIActionEnumInProgress = Active, PIActionEnumWaiting = Waiting,
        PIActionEnumDone = Waiting, PIActionEnumCanceled = Canceled,
    }
}
