using System.Xml.Serialization;

// Busy=0, Free=1, Tentative=2, OutofOffice=3, WorkingElsewhere=4, UnSupported2=5, UnSupported3=6
namespace PocketInformantLib
{
    /// <summary>
    /// XML codes are 0 to 6. Codes 5 and 6 map to the UnSupported members.
    /// </summary>
    public enum PIBusyStatusEnum
    {
        [XmlEnum("0")]
        Busy = 0,
        [XmlEnum("1")]
        Free = 1,
        [XmlEnum("2")]
        Tentative = 2,
        [XmlEnum("3")]
        OutofOffice = 3,
        [XmlEnum("4")]
        WorkingElsewhere = 4,
        [XmlEnum("5")]
        UnSupported2 = 5,
        [XmlEnum("6")]
        UnSupported3 = 6,
        // Names the add-in's controllers use for the same values.
        BUSY = Busy, FREE = Free, TENTATIVE = Tentative, OUT_OF_OFFICE = OutofOffice, WORKING_ELSEWHERE = WorkingElsewhere,
    }
}
