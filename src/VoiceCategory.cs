namespace NpcVoiceMod
{
    /// <summary>
    /// What a voice line is for. The Answer_ categories are the replies to what the player says,
    /// one per topic of the phrase lists.
    /// </summary>
    public enum VoiceCategory
    {
        Greeting,
        SmallTalk,
        Fear,
        Pain,
        Hurt,
        Death,
        Answer_Hello,
        Answer_HowAreYou,
        Answer_Insult,
        Answer_Sad,
        Answer_Goodbye,
        Answer_Thanks,
        Answer_Compliment,
        Answer_Joke,
        Answer_Name,
        Answer_Sorry,
        Answer_Order,
        Answer_Price,
        Answer_Help,
        Answer_Dance,
        Answer_Love,
        Answer_Hungry,
        Answer_HandsUp,
        Answer_FollowMe,
        Answer_Stay
    }
}
