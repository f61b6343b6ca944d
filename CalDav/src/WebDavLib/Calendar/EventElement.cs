using System;

namespace WebDavLib.Calendar
{
    /// <summary>
    /// A calendar object resource as listed by the server: Id is its name in the collection,
    /// CalendarId the collection URL, eTag as the server sent it (quotes kept).
    /// </summary>
    public class EventElement
    {
        public string Id { get; set; }
        public Uri Url { get; set; }
        public string CalendarId { get; set; }
        public string eTag { get; set; }
    }
}
