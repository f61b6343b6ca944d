/*
 * Smart group record with no members beyond those inherited from PIEntity.
 */
using System.Xml.Serialization;

namespace PocketInformantLib
{
    [XmlRoot("smartGroups")]
    public class PISmartGroup : PIEntity
    {
        public PISmartGroup() : base()
        {

        }
    }
}
