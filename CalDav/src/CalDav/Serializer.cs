using System.IO;

namespace CalDav
{
    /// <summary>
    /// Reads iCalendar text (LF or CRLF, folded or not) into the model and writes it back. The
    /// components read unfolded lines from the reader they are given, up to their own END line.
    /// </summary>
    public class Serializer
    {
        /// <summary>
        /// Returns the first component of the text (e.g. the VCALENDAR), or null when the text has
        /// no BEGIN line.
        /// </summary>
        public T Deserialize<T>(TextReader rdr) where T : ISerializeToICAL, new()
        {
            var lines = new StringReader(string.Join("\n", Common.Unfold(rdr.ReadToEnd())));
            string line;
            while ((line = lines.ReadLine()) != null)
            {
                if (line.StartsWith("BEGIN:", System.StringComparison.OrdinalIgnoreCase))
                {
                    var obj = new T();
                    obj.Deserialize(lines, this);
                    return obj;
                }
            }
            return default(T);
        }

        public void Serialize(TextWriter wrtr, ISerializeToICAL obj)
        {
            obj.Serialize(wrtr);
        }

        /// <summary>
        /// Skips a component the model does not know, nested ones included.
        /// </summary>
        public void Skip(TextReader rdr)
        {
            int depth = 1;
            string line;
            while (depth > 0 && (line = rdr.ReadLine()) != null)
            {
                if (line.StartsWith("BEGIN:", System.StringComparison.OrdinalIgnoreCase))
                {
                    depth++;
                }
                else if (line.StartsWith("END:", System.StringComparison.OrdinalIgnoreCase))
                {
                    depth--;
                }
            }
        }
    }
}
