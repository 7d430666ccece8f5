/*
 * Chooses a controller character for a voice request by trying three sources in order: an airport
 * ICAO match, an area-code prefix, then an accent index found from a world coordinate. Awake
 * builds the index and area-code dictionaries from characterSets. While the component is enabled,
 * the lookup is subscribed to the voice request event. The first source that yields a set decides
 * the result.
 */
using SpeechEngine;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ControllerVoices
{
	public class ControllerCharacterManager : MonoBehaviour
	{
		[SerializeField]
		private AccentLookup accentLookup;

		[SerializeField]
		private ControllerVoiceRequestEvent onControllerVoiceRequest;

		[Space]
		[SerializeField]
		List<ControllerSetByAirport> characterSetsByAirport = new List<ControllerSetByAirport>();

		[SerializeField]
		private List<ControllerCharacterSet> characterSets = new List<ControllerCharacterSet>();
		private Dictionary<int, ControllerCharacterSet> setsByIndex = new Dictionary<int, ControllerCharacterSet>();
		private Dictionary<string, ControllerCharacterSet> setsByAreaCode = new Dictionary<string, ControllerCharacterSet>();

		public ControllerCharacter ReturnCharacterByCodePosition(string areaCode, WorldCoordinate lookupCoord, string airportIcao)
		{
			ControllerCharacter useChar;

			//AIRPORT BASED:
			if (!string.IsNullOrEmpty(airportIcao))
			{
				// Linear search, so the first entry with this ICAO wins.
				foreach (ControllerSetByAirport set in characterSetsByAirport)
				{
					if (set.airportIcao == airportIcao)
					{
						useChar = set.controllerSet.ReturnRandomControllerCharacter();
						EventLogger.Log($"[VoiceMap] Returned character via Airport: {useChar.name}");
						return useChar;
					}
				}
			}

			//AREA CODE BASED:
			if (!string.IsNullOrEmpty(areaCode))
			{
				// Codes starting with C, K, Y, T, U or Z use one letter and the rest use two. For
				// example, "KJFK" gives key "K" and "EGLL" gives key "EG".
				int cutLen = 2; //default: 2-letter
				if (areaCode.StartsWith('C') || areaCode.StartsWith('K') || areaCode.StartsWith('Y') || areaCode.StartsWith('T') || areaCode.StartsWith('U') || areaCode.StartsWith('Z'))
					cutLen = 1; //1-letter

				string key = areaCode.Substring(0, cutLen);

				// If no set has this key, control falls through to the accent map.
				if (setsByAreaCode.ContainsKey(key))
				{
					useChar = setsByAreaCode[key].ReturnRandomControllerCharacter();
					// A null pick from a matched set ends the lookup with null and does not fall
					// back to the accent map.
					if (useChar == null)
						return null;
					EventLogger.Log($"[VoiceMap] Returned character via Area Code: {useChar.name}");
					return useChar;
				}
			}

			//ACCENT MAP BASED: failsafe, completely dependent on the player's location in the world, and not on area code.
			int accentIndex = accentLookup.ReturnAccentIndexFromCoord(lookupCoord);
			// An index with no set gives null, so callers must handle a missing character.
			if (!setsByIndex.ContainsKey(accentIndex))
			{
				EventLogger.LogError($"[VoiceMap] Accent index {accentIndex} not found!");
				return null;
			}
			
			useChar = setsByIndex[accentIndex].ReturnRandomControllerCharacter();
			EventLogger.Log($"[VoiceMap] Returned character via Accent Map: {useChar.name}");
			return useChar;
		}

		[SerializeField]
		string testAirportIcao;

		[SerializeField]
		string testAreaCode;

		[SerializeField]
		WorldCoordinate testCoord;

		private void Awake()
		{
			CreateDictionary();
		}

		private void OnEnable()
		{
			onControllerVoiceRequest.OnEvent += ReturnCharacterByCodePosition;
		}

		private void OnDisable()
		{
			onControllerVoiceRequest.OnEvent -= ReturnCharacterByCodePosition;
		}

		private void CreateDictionary()
		{
			setsByIndex.Clear();
			EventLogger.Log("BUILDING CHARACTER DICTIONARY");

			foreach (ControllerCharacterSet characterSet in characterSets)
			{
				if (characterSet == null)
				{
					EventLogger.LogError("NULL CHARACTER  SET FOUND");
					// A null entry ends the build, so the sets after it are not indexed.
					return;
				}

				// A set whose index is taken is skipped whole, including its area codes.
				if (setsByIndex.ContainsKey(characterSet.AccentIndex))
				{
					EventLogger.LogError($"DUPLICATE ACCENT INDEX FOUND! Area code: {characterSet.AccentIndex} for Character Set: {characterSet.name}");
					continue;
				}

				setsByIndex.Add(characterSet.AccentIndex, characterSet);

				foreach (string areaCode in characterSet.AccentAreaCodes)
				{
					// The first set to claim an area code keeps it.
					if (setsByAreaCode.ContainsKey(areaCode))
					{
						EventLogger.LogError($"DUPLICATE AREA CODE FOUND! Area code: {areaCode} for Character Set: {characterSet.name}");
						continue;
					}

					setsByAreaCode.Add(areaCode, characterSet);
				}
			}
		}

		/// <summary>
		/// Runs the lookup with the inspector test fields. Only the log output shows the result.
		/// </summary>
		void TestReturnController()
		{
			ReturnCharacterByCodePosition(testAreaCode, testCoord, testAirportIcao);
		}

		[Serializable]
		struct ControllerSetByAirport
		{
			public string airportIcao;
			public ControllerCharacterSet controllerSet;
		}
	}
}
