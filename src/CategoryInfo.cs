using System.IO;

namespace NpcVoiceMod
{
    /// <summary>Helpers for the special voice categories (talk answers).</summary>
    public static class CategoryInfo
    {
        /// <summary>True for Answer_HowAreYou, Answer_Hello, ... (talk replies).</summary>
        public static bool IsAnswer(VoiceCategory c) => c.ToString().StartsWith("Answer_");

        /// <summary>
        /// Removes "Answer_" (7 characters): Answer_Hello gives Hello.
        /// </summary>
        public static string Topic(VoiceCategory c) =>
            IsAnswer(c) ? c.ToString().Substring(7) : c.ToString();

        /// <summary>
        /// Answer_Hello gives Answers\Hello; other categories use their own name as the folder.
        /// </summary>
        public static string FolderPart(VoiceCategory c) =>
            IsAnswer(c) ? Path.Combine("Answers", Topic(c)) : c.ToString();
    }
}
