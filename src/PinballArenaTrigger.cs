using UnityEngine;

namespace PinballPrototype
{
    /// <summary>
    /// Small bridge between Unity physics events and the existing manager.
    /// It deliberately has no gameplay logic of its own.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class PinballArenaTrigger : MonoBehaviour
    {
        private PinballArenaDynamics owner;
        private int index;
        private bool portal;

        internal void Initialize(PinballArenaDynamics arena, int sensorIndex, bool isPortal)
        {
            owner = arena;
            index = sensorIndex;
            portal = isPortal;
        }

        private void OnTriggerEnter2D(Collider2D other)
        {
            Route(other);
        }

        private void Route(Collider2D other)
        {
            // The owner check drops hits when the trigger was never initialized or the arena is
            // disabled, so sensors stay silent instead of throwing.
            if (owner != null && owner.isActiveAndEnabled)
                owner.HandleSensor(other, index, portal);
        }
    }
}
