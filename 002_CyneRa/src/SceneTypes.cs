/// <summary>The kinds of scene the image maker is told it finished loading.</summary>
public enum SceneTypes
{
    makeDoodler
}
