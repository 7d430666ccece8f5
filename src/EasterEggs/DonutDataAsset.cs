/*
 * Designer-made asset listing, for each donut type, the ordered sprites a donut shows as it is
 * eaten, starting from the whole donut at index 0.
 */
using System.Collections.Generic;
using UnityEngine;

namespace EasterEggs
{
    [CreateAssetMenu(menuName = "BeyondATC/Donut Data Asset")]
    public class DonutDataAsset : ScriptableObject
    {
        [System.Serializable]
        public class DonutData
        {
            public DonutType donutType;

            [Space]
            public List<Sprite> donutSprites;
        }

        public enum DonutType
        {
            Glazed,
            Sprinkles,
            Chocolate
        };

        [field: SerializeField]
        public List<DonutData> DonutDataEntires { get; private set; } = new List<DonutData>();
    }
}
