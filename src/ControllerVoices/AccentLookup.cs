/*
 * Areas are tested in list order as inclusive latitude/longitude boxes, so where boxes overlap the
 * earlier one decides. When nothing matches, including an empty list, the default index is
 * returned.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ControllerVoices
{
	/// <summary>
	/// World map of accent areas: the first area holding a coordinate gives its accent index.
	/// </summary>
	[CreateAssetMenu(menuName = "Voices/Accent Lookup")]
	public class AccentLookup : ScriptableObject
	{
		[SerializeField]
		private int defaultAccentIndex;

		[SerializeField]
		private List<AccentArea> areas = new List<AccentArea>();

		public int ReturnAccentIndexFromCoord(WorldCoordinate coord)
		{
			foreach (AccentArea area in areas)
			{
				// Each box needs min no greater than max on both axes; a box whose min longitude
				// is above its max matches nothing.
				if (coord.latitude >= area.minLatitude && coord.latitude <= area.maxLatitude &&
					coord.longitude >= area.minLongitude && coord.longitude <= area.maxLongitude)
				{
					return area.accentIndex;
				}
			}
			return defaultAccentIndex;
		}

		[Serializable]
		public struct AccentArea
		{
			public int accentIndex;
			public double minLatitude;
			public double maxLatitude;
			public double minLongitude;
			public double maxLongitude;
		}
	}
}
