/*
 * Makes its collider a trigger and reports any ball rigidbody carrying a PinballBall to
 * RegisterDrain while the manager exists and is active. It reports on entry and on every physics
 * step the ball stays inside, so one ball can be reported many times.
 */
using UnityEngine;

namespace PinballPrototype
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(Collider2D))]
    public sealed class PinballDrain : MonoBehaviour
    {
        void Awake()
        {
            GetComponent<Collider2D>().isTrigger = true;
        }

        void OnTriggerEnter2D(Collider2D other)
        {
            RegisterBall(other);
        }

        void OnTriggerStay2D(Collider2D other)
        {
            RegisterBall(other);
        }

        void RegisterBall(Collider2D other)
        {
            if (other.attachedRigidbody == null) return;

            PinballBall ball = other.attachedRigidbody.GetComponent<PinballBall>();
            PinballGameManager manager = PinballGameManager.Instance;
            if (ball != null && manager != null && manager.isActiveAndEnabled)
                manager.RegisterDrain(ball);
        }
    }
}
