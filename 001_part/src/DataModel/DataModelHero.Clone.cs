/*
 * Clone writes the hero with DataModelSerializer into a memory stream, rewinds the stream and
 * reads it back into a fresh DataModelHero. The copy therefore holds only what the serializer
 * writes and reads.
 */
using System.IO;

namespace DataModel
{
    public partial class DataModelHero
    {
        /// <summary>A deep copy, made by a round trip through DataModelSerializer.</summary>
        public DataModelHero Clone()
        {
            DataModelSerializer model = new DataModelSerializer();
            MemoryStream stream = new MemoryStream();
            model.Serialize(stream, this);
            // Rewinds to the start; reading from the end of the stream would find nothing.
            stream.Position = 0;
            DataModelHero copy = new DataModelHero();
            model.Deserialize(stream, copy, typeof(DataModelHero));
            stream.Close();
            return copy;
        }
    }
}
