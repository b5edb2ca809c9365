namespace Instinct
{
    /// <summary>
    /// State of the MonsterAI.UpdateAI call in progress: set by the prefix, read by the hooks that
    /// the game calls from inside it, and Ai cleared by the postfix.
    /// </summary>
    internal static class Frame
    {
        public static MonsterAI Ai;
        public static bool Other, Combat, Eligible, Flyer;
    }
}
