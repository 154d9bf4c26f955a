/*
 * Speech language setting; an uninitialized value is Auto, the zero member.
 */
namespace NpcVoiceMod
{
    /// <summary>Auto / German / English.</summary>
    public enum SpeechLanguage
    {
        Auto,
        German,
        English
    }
}
