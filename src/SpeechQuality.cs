namespace NpcVoiceMod
{
    /// <summary>Which Whisper model: Best is ggml-small, Fast is ggml-base.</summary>
    public enum SpeechQuality
    {
        Best,
        Fast
    }
}
