// Stand-in for SimHub's plug-in SDK: the game data SimHub hands to DataUpdate each frame.
// Only the members the plug-in reads are here.
namespace GameReaderCommon
{
    public sealed class GameData
    {
        public bool GameRunning { get; set; }
        public string GameName { get; set; }
        /// <summary>The current frame's data; null while no new telemetry arrives.</summary>
        public object NewData { get; set; }
    }
}
