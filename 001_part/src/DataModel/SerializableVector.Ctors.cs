/*
 * Adds two constructors to each of four data classes: an empty one and one that sets every field.
 * The empty one must still be declared, because once a class declares any constructor C# no longer
 * supplies a parameterless one, and without it a plain new SerializableColor() would no longer
 * compile.
 */
namespace DataModel
{
    public partial class SerializableVector3
    {
        public SerializableVector3() { }

        /// <summary>
        /// Used by DataModelMesh to turn each Unity Vector3 into its stored form.
        /// </summary>
        public SerializableVector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }

    public partial class SerializableVector2
    {
        public SerializableVector2() { }

        /// <summary>
        /// DataModelMesh builds each stored UV with this constructor.
        /// </summary>
        public SerializableVector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public partial class SerializableColor
    {
        public SerializableColor() { }

        public SerializableColor(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
    }

    public partial class ChallengeCurriculumInfo
    {
        public ChallengeCurriculumInfo() { }

        /// <summary>
        /// Arguments are assigned in the order the fields are declared.
        /// </summary>
        public ChallengeCurriculumInfo(string shortName, string description, int parentCurriculumId)
        {
            this.shortName = shortName;
            this.description = description;
            this.parentCurriculumId = parentCurriculumId;
        }
    }
}
