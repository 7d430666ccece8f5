/*
 * Ties a list of callsign keys to one controller character set. The master asset indexes this set
 * under each key unless IsDefault is set, and random picks are handed to ControllersSet.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ControllerVoices
{
	[CreateAssetMenu(menuName = "TorriLio/Controller Accent Set")]
	public class AirlineCharacterSet : ScriptableObject
	{
		[SerializeField]
		public bool IsDefault;

		[field: SerializeField]
		public ControllerCharacterSet ControllersSet { get; private set; }

		[field: SerializeField]
		public List<string> Delimiters { get; private set; } = new List<string>();

		public ControllerCharacter ReturnRandomCharacter()
		{
			return ControllersSet.ReturnRandomControllerCharacter();
		}
	}
}
