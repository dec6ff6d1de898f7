/*
 * Decides when the ship may be emptied. Emptying is blocked while leaving or travelling, and after
 * a landing or takeoff begins until the ship is seen landed or in orbit.
 */
namespace LostAndFound
{
    internal sealed class ShipMotionGate
    {
        private bool landing, departing;
        internal void BeginLanding() { landing = true; departing = false; }
        internal void BeginTakeoff() { departing = true; landing = false; }

        internal bool CanEmpty(bool inOrbit, bool landed, bool leaving, bool travelling)
        {
            if (leaving || travelling) return false;
            if (landing)
            {
                // The landing flag clears on the first call that sees the ship landed out of
                // orbit; until then every call returns false.
                if (!inOrbit && landed) landing = false;
                else return false;
            }
            if (departing)
            {
                if (inOrbit && !landed) departing = false;
                else return false;
            }
            return inOrbit || landed;
        }

        internal void Reset() => landing = departing = false;
    }
}
