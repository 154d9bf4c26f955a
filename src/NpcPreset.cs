namespace NpcVoiceMod
{
    /// <summary>Which kind of NPC this is.</summary>
    public enum NpcPreset { Shopkeeper, Pedestrian }
}
