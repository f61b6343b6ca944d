/*
 * Reads per-person values from People API metadata by picking one source in priority order:
 * CONTACT first, then OTHER_CONTACT, then PROFILE. Both methods use the same order, so the update
 * time and ETag come from the same source.
 */
using Google.Apis.PeopleService.v1.Data;
using System;
using System.Linq;

namespace GoogleLib.Service
{
    public static class Extensions
    {
        /// <summary>
        /// Returns the chosen source's update time. When no source matches, or Metadata or Sources
        /// is null, the exception is caught and DateTime.MinValue is returned.
        /// </summary>
        public static DateTime LastModified(this Person person)
        {
            try
            {
                DateTimeOffset? dto;
                // Any is checked first so that First only runs when a match exists.
                if (person.Metadata.Sources.Any(x => x.Type == "CONTACT"))
                {
                    dto = person.Metadata.Sources.First(x => x.Type == "CONTACT").UpdateTimeDateTimeOffset;
                }
                else if (person.Metadata.Sources.Any(x => x.Type == "OTHER_CONTACT"))
                {
                    dto = person.Metadata.Sources.First(x => x.Type == "OTHER_CONTACT").UpdateTimeDateTimeOffset;
                }
                else
                {
                    dto = person.Metadata.Sources.First(x => x.Type == "PROFILE").UpdateTimeDateTimeOffset;
                }

                // A null offset makes the cast to DateTime throw, so a source with no update time
                // falls to the catch and yields MinValue. The time is given in UTC.
                return (DateTime)(dto == null ? (DateTime?)null : dto.Value.UtcDateTime);
            }
            catch
            {
                return DateTime.MinValue;
            }
        }

        /// <summary>
        /// Unlike LastModified there is no catch, so the exceptions reach the caller.
        /// </summary>
        public static string ETag(this Person person)
        {
            if (person.Metadata.Sources.Any(x => x.Type == "CONTACT"))
            {
                return person.Metadata.Sources.First(x => x.Type == "CONTACT").ETag;
            }
            else if (person.Metadata.Sources.Any(x => x.Type == "OTHER_CONTACT"))
            {
                return person.Metadata.Sources.First(x => x.Type == "OTHER_CONTACT").ETag;
            }
            else
            {
                // With no CONTACT, OTHER_CONTACT or PROFILE source, First throws
                // InvalidOperationException.
                return person.Metadata.Sources.First(x => x.Type == "PROFILE").ETag;
            }
        }
    }
}
