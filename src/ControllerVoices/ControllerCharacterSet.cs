/*
 * Holds the controllers for one accent and picks one by weighted random draw, filtered by the
 * app-wide voice quality setting. Premium mode uses characters with a premium key and falls back
 * to basic ones if there are none. Local mode uses local-capable characters, and any other mode
 * uses basic ones. The set remembers its last pick and leaves it out of the draw when the others
 * still have weight, so back-to-back picks differ where possible. The manager reads AccentIndex
 * and AccentAreaCodes to index the set.
 */
using SpeechEngine;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ControllerVoices
{
	[CreateAssetMenu(menuName = "TorriLio/Controller Character Set")]
	public class ControllerCharacterSet : ScriptableObject
	{
		[field: SerializeField]
		public int AccentIndex { get; private set; }

		[field: SerializeField]
		public List<string> AccentAreaCodes { get; private set; } = new List<string>();

		[Space]
		[SerializeField]
		private VoiceQualityValue applicationVoiceQualitySetting;

		/// <summary>
		/// Kept on the asset, so it is shared by every caller that draws from this set.
		/// </summary>
		private ControllerCharacter lastCharacterSelection;

		[field: Space]
		[field: SerializeField]
		public List<ControllerCharacter> Controllers { get; private set; } = new List<ControllerCharacter>();

		public ControllerCharacter ReturnRandomControllerCharacter()
		{
			bool elevenLabsMode = applicationVoiceQualitySetting.speechVoiceQuality == SpeechGenerator.SpeechVoiceQuality.Premium;
			bool localMode = applicationVoiceQualitySetting.speechVoiceQuality == SpeechGenerator.SpeechVoiceQuality.Local;

			List<ControllerCharacter> useControllers = new List<ControllerCharacter>();

			if (elevenLabsMode)
			{
				useControllers = ReturnAllPremiumControllers();
				if (useControllers.Count == 0)
					useControllers = ReturnAllBasicControllers();
			}
			else if (!elevenLabsMode)
			{
				if (localMode)
					useControllers = ReturnAllLocalControllers();
				else
					useControllers = ReturnAllBasicControllers();
			}

			// Local mode draws by SelectionWeight like basic mode, and only premium uses the
			// Eleven weight.
			int poolWeight = elevenLabsMode
				? useControllers.Sum(useControllers => useControllers.SelectionWeightEleven)
				: useControllers.Sum(useControllers => useControllers.SelectionWeight);

			int lastWeight = lastCharacterSelection != null && useControllers.Contains(lastCharacterSelection)
				? (elevenLabsMode ? lastCharacterSelection.SelectionWeightEleven : lastCharacterSelection.SelectionWeight)
				: 0;
			// The last pick is skipped only if the others keep some weight. With weights 100 for
			// the last pick and 0 for the rest, the pool is 100 - 100 = 0, so the last pick is not
			// skipped and can repeat.
			bool skipLast = poolWeight - lastWeight > 0;
			if (skipLast)
				poolWeight -= lastWeight;

			// Controllers[0] is returned when the filtered pool is empty or weighs nothing. It
			// need not be in the filtered pool, and this early return leaves
			// lastCharacterSelection unchanged.
			ControllerCharacter returnController = Controllers[0];

			if (poolWeight <= 0 || useControllers.Count == 0)
				return returnController;

			// The integer overload excludes the upper bound, so the roll is 0 to poolWeight - 1.
			int random = Random.Range(0, poolWeight);

			foreach (ControllerCharacter useController in useControllers)
			{
				// The last pick's weight is left out of poolWeight when it is skipped, so the roll
				// always lands on one of the remaining characters.
				if (skipLast && useController == lastCharacterSelection)
					continue;

				int weight = elevenLabsMode ? useController.SelectionWeightEleven : useController.SelectionWeight;
				// Example with A=100, B=50 (last pick) and C=150: the pool is 250 and a roll of
				// 120 fails A, leaving 20. B is skipped, and C wins because 150 > 20.
				if (weight > random)
				{
					returnController = useController;
					break;
				}
					
				random -= weight;
			}

			lastCharacterSelection = returnController;
			return returnController;
		}

		List<ControllerCharacter> ReturnAllPremiumControllers()
		{
			List<ControllerCharacter> useControllers = new List<ControllerCharacter>();
			foreach (ControllerCharacter controller in Controllers)
			{
				if (!controller.HasPremium)
					continue;
				useControllers.Add(controller);
			}

			return useControllers;
		}

		List<ControllerCharacter> ReturnAllBasicControllers()
		{
			List<ControllerCharacter> useControllers = new List<ControllerCharacter>();
			foreach (ControllerCharacter controller in Controllers)
			{
				if (!controller.HasBasic)
					continue;
				useControllers.Add(controller);
			}

			return useControllers;
		}

		List<ControllerCharacter> ReturnAllLocalControllers()
		{
			List<ControllerCharacter> useControllers = new List<ControllerCharacter>();
			foreach (ControllerCharacter controller in Controllers)
			{
				if (!controller.HasLocal)
					continue;
				useControllers.Add(controller);
			}

			return useControllers;
		}

		void DebugReturnRandom()
		{
			Debug.Log(ReturnRandomControllerCharacter().name);
		}

		void ClearSet()
		{
			Controllers.Clear();
		}
	}
}
