/*
 * Decides whether the bin may be emptied, blocking it while the ship is in motion and until each
 * landing or takeoff has finished.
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

            // A landing blocks emptying until the ship is seen out of orbit and landed, and a
            // takeoff blocks it until the ship is seen in orbit and not landed.
            if (landing)
            {
                if (!inOrbit && landed) landing = false;
                else return false;
            }
            if (departing)
            {
                if (inOrbit && !landed) departing = false;
                else return false;
            }
            // Outside any transition, emptying needs the ship either in orbit or landed.
            return inOrbit || landed;
        }

        internal void Reset() { landing = departing = false; }
    }
}
