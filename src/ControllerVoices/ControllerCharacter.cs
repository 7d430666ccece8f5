/*
 * Stores one controller's voice settings for three speech backends: a premium voice key and model,
 * a basic voice key with rate and pitch, and a local model type with an index range and length
 * scale. The Has flags tell which backends the character can serve. The character set filters on
 * these flags and draws by SelectionWeight, or by SelectionWeightEleven in premium mode.
 */
using UnityEngine;

namespace ControllerVoices
{
	[CreateAssetMenu(menuName = "TorriLio/Controller Character")]
	public class ControllerCharacter : ScriptableObject
	{
		[SerializeField]
		string notes;

		[field: SerializeField]
		public Region Region { get; private set; }

		[field: Range(0, 2000)]
		[field: SerializeField]
		public int SelectionWeight { get; private set; } = 100;

		/// <summary>
		/// Used in place of SelectionWeight only when premium voice quality is active.
		/// </summary>
		[field: Range(0, 2000)]
		[field: SerializeField]
		public int SelectionWeightEleven { get; private set; } = 100;

		//ElevenLabs, Basic and Local.
		[field: SerializeField]
		public string ElevenLabsVoiceKey { get; private set; }

		[field: SerializeField]
		public ElevenLabsModel ModelId { get; private set; }

		[field: SerializeField]
		public string EdgeTTSVoiceKey { get; private set; }

		[field: SerializeField]
		public string EdgeTTSNoAccentVoiceKey { get; private set; }

		[field: Range(-100, 100)]
		[field: SerializeField]
		public int Rate { get; private set; }

		[field: Range(-800, 800)]
		[field: SerializeField]
		public int Pitch { get; private set; }

		[field: Range(0, 1)]
		[field: SerializeField]
		public float Stability { get; private set; } = 0.5f;

		[field: Range(0, 1)]
		[field: SerializeField]
		public float Clarity { get; private set; } = 0.5f;

		[field: Range(0, 1)]
		[field: SerializeField]
		public float Style { get; private set; } = 0.3f;

		[field: Range(0, 1.2f)]
		[field: SerializeField]
		public float Speed { get; private set; } = 1.15f;

		[field: SerializeField]
		public LocalVoiceModelType LocalVoiceModelType { get; private set; } = LocalVoiceModelType.US;

		[field: SerializeField]
		public Vector2Int LocalVoiceIndexMinMax { get; private set; } = Vector2Int.zero;

		[field: Range(0.6f, 2.0f)]
		[field: SerializeField]
		public float length_scale { get; private set; } = 1;

		public bool HasBasic => !string.IsNullOrEmpty(EdgeTTSVoiceKey);

		public bool HasPremium => !string.IsNullOrEmpty(ElevenLabsVoiceKey);

		/// <summary>
		/// LocalVoiceModelType defaults to US, so a new character counts as local-capable unless it
		/// is set to None.
		/// </summary>
		public bool HasLocal => LocalVoiceModelType != LocalVoiceModelType.None;

		/// <summary>
		/// Needs both a basic and a premium voice key.
		/// </summary>
		public bool HasBoth => HasBasic && HasPremium;
	}
}
