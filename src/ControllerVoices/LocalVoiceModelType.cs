/*
 * Lists the local voice model choices, with None for no local model.
 */
namespace ControllerVoices
{
	public enum LocalVoiceModelType
	{
		US,
		GB,
		Accents,
		None
	}
}
