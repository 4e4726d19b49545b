// The start: the host's part of a round with SimpleOptimize loaded through the BepInEx stand-in. Each line of
// standard input is typed into the game's chat as the local player, then about a second of frames runs. Chat lines
// and log lines go to standard output.
using BepInEx.Bootstrap;
using UnityEngine;

Chainloader.LoadPlugin(typeof(SimpleOptimize.Plugin));
StartOfRound round = StandInGame.Begin();
// The suite's announcement comes 3 s after the round starts.
StandInLoop.Run(3.5f);
string line;
while ((line = Console.ReadLine()) != null)
{
    HUDManager.Instance.AddTextToChatOnServer(line, (int)round.localPlayerController.playerClientId);
    StandInLoop.Run(1f);
}
