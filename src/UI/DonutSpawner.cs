using EasterEggs;
using UnityEngine;

namespace UI
{
    /// <summary>
    /// Drops a donut of a random kind onto the canvas at the spawner's position; each bite is passed on to the toolbar.
    /// </summary>
    public class DonutSpawner : MonoBehaviour
    {
        [SerializeField] private DonutDataAsset donutDataAsset;
        [SerializeField] private DonutController donutPrefab;
        [SerializeField] private RectTransform donutHolder;

        public DonutController SpawnDonut()
        {
            var entries = donutDataAsset.DonutDataEntires;
            DonutController donut = Instantiate(donutPrefab);
            donut.transform.SetParent(donutHolder, false);
            donut.transform.position = transform.position;
            donut.Sync(entries[Random.Range(0, entries.Count)], this);
            return donut;
        }

        public void OnChomp()
        {
            Singleton<ToolbarServer>.main.SendDonut();
        }
    }
}
