/// <summary>What MakerAssets.ShowFileInput asks the file picker for.</summary>
public enum FileInputType
{
	Stl,
	Zip,
	Mesh,
	Texture,
	Photo,
	Screenshot,
	Video,
	MovieCapture,
	Report,
	Log,
	Text,
	Test,
}
