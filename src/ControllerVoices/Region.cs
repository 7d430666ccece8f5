/*
 * Region values USA, UK, Europe, Australia, and Other for the rest.
 */
namespace ControllerVoices
{
	public enum Region
	{
		USA,
		UK,
		Europe,
		Australia,
		Other
	}
}
