/*
 * Picks a controller character for a callsign by looking up the airline set that lists that
 * callsign, falling back to a default set when the callsign is empty or unknown. The lookup
 * dictionary is rebuilt from each set's Delimiters on Awake and OnValidate. Lookups read only that
 * dictionary, so a callsign matches only when it equals a key exactly.
 */
using UnityEngine;
using System.Collections.Generic;

namespace ControllerVoices
{
	[CreateAssetMenu(menuName = "TorriLio/Controller Accent Master")]
	public class AirlineCharacterMaster : ScriptableObject
	{
		[field: SerializeField]
		public AirlineCharacterSet Defaultset { get; private set; }

		[field: Space]
		[field: SerializeField]
		public List<AirlineCharacterSet> AccentSets { get; private set; } = new List<AirlineCharacterSet>();

		/// <summary>
		/// Unity does not serialize a Dictionary, so this holds only what BuildDictionary last
		/// produced.
		/// </summary>
		public Dictionary<string, AirlineCharacterSet> AllAccentSets { get; private set; } = new Dictionary<string, AirlineCharacterSet>();

		public ControllerCharacter ReturnCharacterFromCallsign(string callsign)
		{
			// if none, or unknown, take the voice of the default character set.
			bool useDefaultSet = false;

			if (string.IsNullOrEmpty(callsign))
				useDefaultSet = true;

			else if (!AllAccentSets.ContainsKey(callsign))
				useDefaultSet = true;

			if (useDefaultSet)
				return Defaultset.ReturnRandomCharacter();

			return AllAccentSets[callsign].ReturnRandomCharacter();
		}

		private void BuildDictionary()
		{
			AllAccentSets.Clear();

			foreach (AirlineCharacterSet accentSet in AccentSets)
			{
				// Default-flagged sets are left out, so they are reached only through Defaultset.
				if (accentSet.IsDefault)
					continue;

				foreach (string accent in accentSet.Delimiters)
				{
					// The first set to claim a key keeps it, and later claims are only logged.
					if (AllAccentSets.ContainsKey(accent))
						EventLogger.Log($"Accent set {accentSet.name} contains a duplicate name: {accent} from {AllAccentSets[accent].name}. Deleting.", debug: false);
					else
						AllAccentSets.Add(accent, accentSet);
				}
			}
		}

		private void Awake()
		{
			BuildDictionary();
		}

		private void OnValidate()
		{
			BuildDictionary();
		}
	}
}
