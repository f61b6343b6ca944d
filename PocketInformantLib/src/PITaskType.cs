/*
 * Lists the task kinds; XmlSerializer writes them as "0" and "1".
 */
using System.Xml.Serialization;

//RegularTask=0, ChecklistTask=1
namespace PocketInformantLib
{
    public enum PITaskType
    {
        [XmlEnum("0")]
        RegularTask = 0,
        [XmlEnum("1")]
        ChecklistTask =1
    }
}
