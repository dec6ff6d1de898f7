namespace LostAndFound
{
    internal static class HeldRules
    {
        // A dead holder does not count as holding the item; an enemy always does.
        internal static bool IsHeld(bool isHeld, bool heldByEnemy, bool hasHolder, bool holderDead) =>
            heldByEnemy || (isHeld && !(hasHolder && holderDead));
    }
}
