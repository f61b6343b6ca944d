/*
 * Holds one reminder for an item, set either at a fixed date or at a span before it. The ignored
 * properties give typed views of the serialized fields: ReminderType and TimeSpanBefore read
 * relativeTrigger, and TriggerDate converts to and from the triggerDate string.
 */
using System;
using System.Xml;
using System.Xml.Serialization;

using Newtonsoft.Json;

namespace PocketInformantLib
{
    [XmlRoot("alarms")]
    public class PIAlarm : PIEntity
    {
        public enum ReminderTypeEnum
        {
            Date,
            MinutesBefore,
            // Names the add-in's controllers use for the same values.
            ABSOLUTE = Date, RELATIVE = MinutesBefore, PIAlarmRelativeMinutesBefore = MinutesBefore
        }

        public PIAlarm():base()
        {

        }

        [JsonIgnore, XmlIgnore]
        public ReminderTypeEnum ReminderType
        {
            get
            {
                // Zero or a negative trigger means a fixed date; for example, 0 gives Date and 900
                // gives MinutesBefore.
                if (this.relativeTrigger < 1)
                    return ReminderTypeEnum.Date;
                else
                    return ReminderTypeEnum.MinutesBefore;
            }
        }

        [JsonIgnore, XmlIgnore]
        public TimeSpan TimeSpanBefore
        {
            get
            {
                // The trigger is counted as seconds here, so 900 gives a span of fifteen minutes.
                return TimeSpan.FromSeconds(this.relativeTrigger);
            }
        }

        [XmlElement]
        public string item { get; set; }
        [JsonIgnore, XmlIgnore]
        public DateTime TriggerDate
        {
            get
            {
                // An empty string reads as year 1, which the setter maps back to null.
                if (string.IsNullOrEmpty(this.triggerDate)) return new DateTime(1, 1, 1);
                // Without RoundtripKind, a string ending in Z is parsed into local time.
                return DateTime.Parse(this.triggerDate);
            }
            set
            {
                // Years 1 and 4501 both clear the field; any other value is stored in round-trip o
                // format.
                if (value.Year==1||value.Year==4501) this.triggerDate = null;
                else this.triggerDate = value.ToString("o");
            }
        }
        [XmlElement]
        public string triggerDate { get; set; }
        [XmlElement]
        public int relativeTrigger { get; set; }
        [XmlElement]
        public PIAlarmActionEnum action { get; set; }
        [XmlElement]
        public string sound { get; set; }
        [XmlElement]
        public int sequence { get; set; }
        [XmlElement]
        public string email { get; set; }
    }
}
