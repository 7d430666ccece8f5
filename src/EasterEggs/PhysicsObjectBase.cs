/*
 * Lets a UI element be grabbed, dragged with the mouse and thrown by its Rigidbody2D. Pressing
 * stops the body and makes it kinematic. While it is held, Update moves it to the cursor each
 * frame and records that position. Releasing restores physics and turns the cursor movement since
 * that last Update into an impulse and a spin. Objects that fall below a local y of -4000 destroy
 * themselves.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace EasterEggs
{
    public abstract class PhysicsObjectBase : MonoBehaviour, IPointerDownHandler, IPointerUpHandler
    {
        [SerializeField]
        protected RectTransform rect;

        [SerializeField]
        protected Rigidbody2D rb;

        protected bool isHeld;

        protected Vector2 lastPos;
        protected float startClickTime;

        protected const float throwForce = 30.0f;
        protected const float torqueForce = 200.0f;

        public void OnPointerDown(PointerEventData eventData)
        {
            isHeld = true;

            startClickTime = Time.time;

            rb.velocity = Vector2.zero;
            rb.angularVelocity = 0;

            rb.isKinematic = true;
            rb.useFullKinematicContacts = true;
        }

        public virtual void OnPointerUp(PointerEventData eventData)
        {
            isHeld = false;

            rb.isKinematic = false;

            OnRelease();
        }

        protected virtual void OnRelease()
        {
            Vector2 mousePos = Input.mousePosition;

            // The throw uses only the movement since the last Update: a 10-pixel move to the right
            // gives an impulse of 300 to the right and a torque impulse of -2000.
            Vector2 force = mousePos - lastPos;
            float torqueVal = mousePos.x - lastPos.x;

            rb.AddForce(force * throwForce, ForceMode2D.Impulse);
            rb.AddTorque(-(torqueVal * torqueForce), ForceMode2D.Impulse);
        }

        protected virtual void Update()
        {
            if (rect.transform.localPosition.y < -4000.0f)
            {
                Destroy(gameObject);
                return;
            }

            if (!isHeld)
            {
                return;
            }

            transform.position = Input.mousePosition;

            lastPos = Input.mousePosition;
        }
    }
}
