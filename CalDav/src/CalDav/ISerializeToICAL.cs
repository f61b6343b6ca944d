/*
 * Pairs reading through a TextReader and Serializer with writing to a TextWriter.
 */
using System.IO;

namespace CalDav
{
    public interface ISerializeToICAL
    {
        void Deserialize(TextReader rdr, Serializer serializer);
        void Serialize(TextWriter wrtr);
    }
}
