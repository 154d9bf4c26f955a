namespace NpcVoiceMod
{
    /// <summary>What gets sent for a synced NPC pose.</summary>
    public static class NetPose
    {
        /// <summary>Number of floats in one pose.</summary>
        public const int FloatCount = 28;
    }
}
