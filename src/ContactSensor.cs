/*
 * Forwards each physical collision on the part this component sits on to the controller singleton,
 * if one exists. Any exception is logged instead of being let out of the Unity callback.
 */
using System;
using UnityEngine;

namespace SlowMoImpacts
{
    // Passes a part's actual collisions on to the controller. This catches
    // the contacts that the swept prediction can miss.
    internal sealed class ContactSensor : MonoBehaviour
    {
        private Part part;

        void OnCollisionEnter(Collision collision)
        {
            try
            {
                // The Part is looked up once, on the first collision, and kept.
                if (part == null)
                {
                    part = GetComponent<Part>();
                    if (part == null) return;
                }

                SlowMoController c = SlowMoController.Instance;
                if (c != null) c.OnContact(part, collision);
            }
            catch (Exception e)
            {
                Log.Error("ContactSensor.OnCollisionEnter", e);
            }
        }
    }
}
