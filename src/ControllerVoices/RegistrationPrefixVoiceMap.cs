/*
 * Maps aircraft registration prefixes to controller sets and picks a character for a tail number
 * by its longest matching prefix of up to four characters. The prefix dictionary is rebuilt from
 * PrefixEntries on Awake and OnValidate, or on the first lookup that finds it empty. Keys are
 * uppercased and have their hyphens removed, and the first entry to claim a key keeps it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ControllerVoices
{
	[CreateAssetMenu(menuName = "TorriLio/Registration Prefix Voice Map")]
	public class RegistrationPrefixVoiceMap : ScriptableObject
	{
		[Serializable]
		public class RegistrationPrefixEntry
		{
			public ControllerCharacterSet ControllersSet;

			public List<string> Prefixes = new List<string>();
		}

		private const int MaxPrefixLength = 4;

		[field: SerializeField]
		public List<RegistrationPrefixEntry> PrefixEntries { get; private set; } = new List<RegistrationPrefixEntry>();

		private Dictionary<string, ControllerCharacterSet> prefixDictionary = new Dictionary<string, ControllerCharacterSet>();

		public ControllerCharacter ReturnCharacterFromTailNumber(string tailNumber)
		{
			if (string.IsNullOrEmpty(tailNumber))
				return null;

			//lazy init in case the editor has not built the dictionary yet.
			if (prefixDictionary.Count == 0)
				BuildDictionary();

			//prefixDictionary will always be uppercase, so normalize the tail number.
			string normalized = tailNumber.ToUpperInvariant();

			// Only the case of the tail number is normalized and hyphens stay. For example,
			// "G-ABCD" tries G-AB, G-A, G- and then G.
			int maxLen = Mathf.Min(MaxPrefixLength, normalized.Length);

			//longest prefix first.
			for (int len = maxLen; len >= 1; len--)
			{
				string candidate = normalized.Substring(0, len);
				if (prefixDictionary.TryGetValue(candidate, out ControllerCharacterSet set))
					return set.ReturnRandomControllerCharacter();
			}

			return null;
		}

		private void BuildDictionary()
		{
			// Entries with no set, empty prefixes, and prefixes that are empty after cleaning are
			// skipped.
			prefixDictionary.Clear();

			foreach (RegistrationPrefixEntry entry in PrefixEntries)
			{
				if (entry.ControllersSet == null)
					continue;

				foreach (string prefix in entry.Prefixes)
				{
					if (string.IsNullOrEmpty(prefix))
						continue;

					//clean as the editor is not strict with entries.
					string key = prefix.ToUpperInvariant().Replace("-", "");
					if (string.IsNullOrEmpty(key))
						continue;

					if (prefixDictionary.ContainsKey(key))
						EventLogger.Log($"Registration prefix map contains duplicate: {key} from {entry.ControllersSet.name}. Skipping.", debug: false);
					else
						prefixDictionary.Add(key, entry.ControllersSet);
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
