using System.Xml.Serialization;

//Normal=0, Personal=1, Private=2, Confidential=3
namespace PocketInformantLib
{
    /// <summary>
    /// XML codes are 0 to 3, the same as the numeric values.
    /// </summary>
    public enum PISensitivityEnum
    {
        [XmlEnum("0")]
        Normal = 0,
        [XmlEnum("1")]
        Personal = 1,
        [XmlEnum("2")]
        Private = 2,
        [XmlEnum("3")]
        Confidential = 3,
        // Names the add-in's controllers use for the same values.
        PUBLIC = Normal, NON_BLOCKING = Personal, PRIVATE = Private, CONFIDENTIAL = Confidential,
        PISensitivityNormal = Normal, PISensitivityPersonal = Personal, PISensitivityPrivate = Private, PISensitivityConfidential = Confidential,
    }
}
