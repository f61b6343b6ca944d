using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;

namespace CalDav
{
    /// <summary>
    /// One VCALENDAR object: its time zones, events and to-dos. ID is the resource name on the
    /// server; a null ID tells Save to create the item rather than update one.
    /// </summary>
    public class Calendar : ISerializeToICAL
    {
        public string ID { get; set; }
        public string ProdID { get; set; }
        public string Method { get; set; }
        public ICollection<TimeZone> TimeZones { get; set; }
        public ICollection<Event> Events { get; set; }
        public ICollection<ToDo> ToDos { get; set; }

        /// <summary>
        /// All three collections start empty, so Items and Serialize can enumerate a new calendar
        /// without null checks.
        /// </summary>
        public Calendar()
        {
            TimeZones = new Collection<TimeZone>();
            Events = new Collection<Event>();
            ToDos = new Collection<ToDo>();
        }

        /// <summary>
        /// Lists events first, then to-dos. It is a lazy view, so items added later still appear in
        /// it.
        /// </summary>
        public IEnumerable<ICalendarObject> Items
        {
            get
            {
                return Events.Cast<ICalendarObject>().Concat(ToDos);
            }
        }

        /// <summary>
        /// Adds an event or to-do and points its Calendar back here.
        /// </summary>
        public void AddItem(ICalendarObject item)
        {
            item.Calendar = this;
            if (item is Event)
            {
                Events.Add((Event)item);
            }
            else if (item is ToDo)
            {
                ToDos.Add((ToDo)item);
            }
        }

        public void Deserialize(TextReader rdr, Serializer serializer)
        {
            foreach (var (group, name, parameters, value) in Common.ReadLines(rdr))
            {
                // This END belongs to the calendar itself, because each modeled component reads
                // through its own END inside its Deserialize call.
                if (name == "END")
                {
                    return;
                }
                if (name == "BEGIN")
                {
                    // Component names are trimmed and upper-cased first, so "vevent" matches too.
                    switch (value.Trim().ToUpperInvariant())
                    {
                        case "VEVENT":
                            var evt = new Event();
                            evt.Deserialize(rdr, serializer);
                            AddItem(evt);
                            break;
                        case "VTODO":
                            var todo = new ToDo();
                            todo.Deserialize(rdr, serializer);
                            AddItem(todo);
                            break;
                        case "VTIMEZONE":
                            var tz = new TimeZone();
                            tz.Deserialize(rdr, serializer);
                            TimeZones.Add(tz);
                            break;
                        default:
                            serializer.Skip(rdr);
                            break;
                    }
                    // Moving straight to the next line stops a BEGIN from also being tested as
                    // PRODID or METHOD.
                    continue;
                }
                // Other top-level lines, including VERSION, are dropped on read. Serialize always
                // writes VERSION 2.0 instead.
                if (name == "PRODID")
                {
                    ProdID = value;
                }
                else if (name == "METHOD")
                {
                    Method = value;
                }
            }
        }

        public void Serialize(TextWriter wrtr)
        {
            Common.WriteLine(wrtr, "BEGIN", null, "VCALENDAR");
            Common.WriteLine(wrtr, "VERSION", null, "2.0");
            // A calendar with no PRODID gets a default value on write.
            Common.WriteLine(wrtr, "PRODID", null, ProdID ?? "-//CalDav//WebDavLib//EN");
            if (!string.IsNullOrEmpty(Method))
            {
                Common.WriteLine(wrtr, "METHOD", null, Method);
            }
            // Zones with no STANDARD or DAYLIGHT part are filtered out here, and
            // TimeZone.Serialize would also write nothing for them.
            foreach (var tz in TimeZones.Where(x => x.Any()))
            {
                tz.Serialize(wrtr);
            }
            // Time zones are written before the events and to-dos, and events always come before
            // to-dos whatever order they were added in.
            foreach (var item in Items)
            {
                item.Serialize(wrtr);
            }
            Common.WriteLine(wrtr, "END", null, "VCALENDAR");
        }

        /// <summary>
        /// The whole VCALENDAR text, CRLF line ends, folded.
        /// </summary>
        public override string ToString()
        {
            using (var wrtr = new StringWriter())
            {
                Serialize(wrtr);
                return wrtr.ToString();
            }
        }
    }
}
