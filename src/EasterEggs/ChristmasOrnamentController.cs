/*
 * Picks one sprite at random for a UI ornament on start and gives it a random spin; dragging and
 * throwing come from PhysicsObjectBase.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace EasterEggs
{
    public class ChristmasOrnamentController : PhysicsObjectBase
    {
        [Space]
        [SerializeField]
        private List<Sprite> ornamentSprites = new List<Sprite>();

        [SerializeField]
        private Image ornamentImage;

        private void Start()
        {
            // Integer Random.Range excludes its upper bound, so every index is valid, but an empty
            // list makes the next line throw.
            int ornamentInt = Random.Range(0, ornamentSprites.Count);
            ornamentImage.sprite = ornamentSprites[ornamentInt];

            rb.AddTorque(Random.Range(-100.0f, 100.0f));
        }
    }
}
