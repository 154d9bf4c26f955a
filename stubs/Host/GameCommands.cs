// The host's game commands: the player, the level's ground, NPC rigs, guns, hits, microphone.
namespace Host
{
    public partial class Interpreter
    {
        bool GameCommand(string cmd, string rest)
        {
            switch (cmd)
            {
                default: return false;
            }
        }
    }
}
