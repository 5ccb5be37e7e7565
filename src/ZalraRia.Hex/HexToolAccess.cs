/*
 * Denies when admin is required but neither held nor granted; otherwise allows if mischief is
 * permitted or a grant overrides a refusal made for not being admin.
 */
namespace ZalraRia.Hex
{
    public static class HexToolAccess
    {
        public static bool Allows(bool fullAdmin, bool granted, bool mischiefAllowed,
            bool refusedBecauseNotAdmin, bool adminRequired)
        {
            if (adminRequired && !fullAdmin && !granted) return false;
            return mischiefAllowed || (granted && refusedBecauseNotAdmin);
        }
    }
}
