/*
 * Shows a donut sprite that advances one frame per quick click and destroys the object after the
 * last frame. Sync must run before any click, since it supplies the sprite list and the spawner
 * that each chomp reports to.
 */
using UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace EasterEggs
{
    public class DonutController : PhysicsObjectBase
    {
        [SerializeField]
        private Image donutImage;

        private DonutDataAsset.DonutData donutData;
        private DonutSpawner donutSpawner;

        private int donutChomps;
        private int donutChompsMax;

        public void Sync(DonutDataAsset.DonutData donutData, DonutSpawner donutSpawner)
        {
            this.donutData = donutData;
            this.donutSpawner = donutSpawner;

            donutChomps = 0;

            // One chomp per sprite: with three sprites, chomps 1 and 2 show frames 1 and 2, and
            // chomp 3 destroys the donut.
            donutChompsMax = donutData.donutSprites.Count;
            donutImage.sprite = donutData.donutSprites[0];
        }

        public override void OnPointerUp(PointerEventData eventData)
        {
            // A press shorter than 0.1 s counts as a chomp; the throw in the base call still runs
            // either way.
            if (Time.time - startClickTime < 0.1f)
            {
                OnChomp();
            }

            base.OnPointerUp(eventData);
        }

        private void OnChomp()
        {
            donutChomps++;
            donutSpawner.OnChomp();

            // If we have eaten the whole donut - stop
            if (donutChomps >= donutChompsMax)
            {
                Destroy(gameObject);
                return;
            }

            donutImage.sprite = donutData.donutSprites[donutChomps];
        }
    }
}
