/// <summary>A material line of an OBJ export: its name and the texture file it maps, if any.</summary>
public class ObjMaterial
{
    public string name;
    public string textureName;
}
