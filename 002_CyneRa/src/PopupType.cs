/// <summary>The kind of a simple popup (its icon and wording).</summary>
public enum PopupType
{
	message,
	warning,
	delete,
	clear_doodles,
	get_design,
	upload_image,
	enter_email,
}
