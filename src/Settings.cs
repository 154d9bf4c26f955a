/*
 * Holds the mod's user-tunable settings as static MelonLoader preference entries in a single
 * category. Init creates the category and each declared entry with its default, and must run
 * before any entry field is read, since they stay null until then. Save writes the current entry
 * values to the preferences file. Callers share these static fields, so a value set through one
 * entry is seen everywhere that entry is read.
 */
using MelonLoader;

namespace NpcVoiceMod
{
    public static class Settings
    {
        /// <summary>
        /// The category all entries are created in. Its identifier string names the section the
        /// values are stored under, so changing that string would stop previously saved values from
        /// being found.
        /// </summary>
        public static MelonPreferences_Category Cat;
        public static MelonPreferences_Entry<NpcPreset> Preset;
        public static MelonPreferences_Entry<float> VoiceVolume, SmallTalkMin, SmallTalkMax, GreetDistance,
                                                    TalkDistance, Toughness;
        public static MelonPreferences_Entry<int> MaxRecordSeconds;
        public static MelonPreferences_Entry<string> Microphone;
        public static MelonPreferences_Entry<bool> DebugLog;
        public static MelonPreferences_Entry<int> MaxNpcs;
        public static MelonPreferences_Entry<bool> NpcChat, AutoSpawnSaved;
        public static MelonPreferences_Entry<float> LineGap;
        public static MelonPreferences_Entry<bool> AvoidRoads;
        public static MelonPreferences_Entry<float> GreetAgainMinutes, ListenSeconds, LookDistance,
                                                    IdleAnimMin, IdleAnimMax;
        public static MelonPreferences_Entry<bool> VoiceCommands;
        public static MelonPreferences_Entry<SpeechLanguage> SpeechLang;
        public static MelonPreferences_Entry<float> SpeechConfidence;
        public static MelonPreferences_Entry<bool> ShowHeard;
        public static MelonPreferences_Entry<SpeechQuality> SpeechQualityPref;
        public static MelonPreferences_Entry<string> ListenMic;
        public static MelonPreferences_Entry<float> MicSensitivity;
        public static MelonPreferences_Entry<string> DefaultVoice;
        public static MelonPreferences_Entry<string> DownloadMirror;

        /// <summary>
        /// Each CreateEntry call registers a key with a default, and MelonLoader uses a stored
        /// value for that key instead of the default when one exists. The key string, not the field
        /// name, decides which stored value is matched. For example, MaxNpcs reads the key
        /// "MaxNpcs2" and SpeechConfidence reads "SpeechConfidence2".
        /// </summary>
        public static void Init()
        {
            Cat = MelonPreferences.CreateCategory("AvatarNPCs2");
            Preset = Cat.CreateEntry("NpcType", NpcPreset.Pedestrian);
            VoiceVolume = Cat.CreateEntry("VoiceVolume", 1f);
            SmallTalkMin = Cat.CreateEntry("SmallTalkMinSeconds", 7f);
            SmallTalkMax = Cat.CreateEntry("SmallTalkMaxSeconds", 15f);
            GreetDistance = Cat.CreateEntry("GreetDistance", 4f);
            TalkDistance = Cat.CreateEntry("SmallTalkDistance", 6f);
            Toughness = Cat.CreateEntry("NpcToughness", 1f,
                description: "1 = as tough as a player, 2 = twice as tough");
            MaxRecordSeconds = Cat.CreateEntry("MaxRecordSeconds", 15);
            Microphone = Cat.CreateEntry("Microphone", "");
            DebugLog = Cat.CreateEntry("DebugLog", true);
            MaxNpcs = Cat.CreateEntry("MaxNpcs2", 5,
                description: "Each NPC is a full player body; more than 5 can make the game laggy");
            NpcChat = Cat.CreateEntry("NpcsTalkToEachOther", true);
            AutoSpawnSaved = Cat.CreateEntry("AutoSpawnSavedNpcs", false);
            LineGap = Cat.CreateEntry("SecondsBetweenVoiceLines", 4f,
                description: "Minimum pause after a voice line before the next greeting/small talk");
            LookDistance = Cat.CreateEntry("LookAtPlayerDistance", 6f);
            AvoidRoads = Cat.CreateEntry("PedestriansAvoidRoads", true);
            GreetAgainMinutes = Cat.CreateEntry("GreetAgainAfterMinutesAway", 0f,
                description: "0 = greet only once per NPC");
            ListenSeconds = Cat.CreateEntry("ListenSecondsAfterTouch", 7f);
            IdleAnimMin = Cat.CreateEntry("IdleAnimationMinSeconds", 90f);
            IdleAnimMax = Cat.CreateEntry("IdleAnimationMaxSeconds", 150f);
            VoiceCommands = Cat.CreateEntry("VoiceCommands", true,
                description: "NPCs hear you (offline Windows speech recognition)");
            SpeechLang = Cat.CreateEntry("SpeechLanguage", SpeechLanguage.Auto);
            SpeechConfidence = Cat.CreateEntry("SpeechConfidence2", 0.35f);
            ShowHeard = Cat.CreateEntry("ShowWhatIHeard", true);
            SpeechQualityPref = Cat.CreateEntry("SpeechQuality", SpeechQuality.Best);
            ListenMic = Cat.CreateEntry("ListenMicrophone", "");
            MicSensitivity = Cat.CreateEntry("MicSensitivity", 1f);
            DefaultVoice = Cat.CreateEntry("DefaultVoiceForAvatarsWithoutLines", "");
            DownloadMirror = Cat.CreateEntry("SpeechDownloadMirror", "");
        }

        /// <summary>
        /// Writes every entry in Cat to the preferences file, and the false argument turns off the
        /// save log message. Cat is only assigned in Init, so calling this first fails with a null
        /// reference.
        /// </summary>
        public static void Save() { Cat.SaveToFile(false); }

        /// <summary>
        /// A plain static field rather than a preference entry. Init and Save never touch it, so it
        /// starts at 6 every session and any change to it is not written to the preferences file.
        /// </summary>
        public static float ListenDistance = 6f;
    }
}
