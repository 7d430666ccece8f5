/*
 * Keeps a snow overlay fully opaque for snowMeltDuration seconds after Start, then fades it out
 * over five seconds and destroys it.
 */
using UnityEngine;
using UnityEngine.UI;

namespace EasterEggs
{
    public class SnowController : MonoBehaviour
    {
        [SerializeField]
        private float snowMeltDuration = 10.0f;

        [SerializeField]
        private Image snowImage;
        
        float alpha = 1.0f;
        float snowMeltTimer = 0;

        private void Update()
        {
            float mixVal = Mathf.Clamp01((Time.time - snowMeltTimer) / snowMeltDuration);

            if (mixVal < 1.0f)
            {
                return;
            }

            // Alpha drops by one fifth per second, so with the default 10 s wait the snow is gone
            // about 15 s after Start.
            alpha = Mathf.MoveTowards(alpha, 0.0f, Time.deltaTime / 5.0f);
            snowImage.color = new Color(1, 1, 1, alpha);

            if (alpha <= 0.0f)
            {
                Destroy(gameObject);
            }
        }

        private void Start()
        {
            alpha = 1;
            snowMeltTimer = Time.time;
        }
    }
}
