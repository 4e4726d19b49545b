// Stand-in for the game's Terminal (plain vanilla behaviour, only what the plug-in uses): not the game's code.
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

// A page the terminal shows; [tokens] in displayText are filled in by Terminal.TextPostProcess.
public class TerminalNode
{
    public string displayText;
}

public class Terminal : NetworkBehaviour
{
    // Item ids bought and waiting for the dropship (ItemDropship takes them).
    public List<int> orderedItemsFromTerminal = new List<int>();
    // The screen's text after the last submitted sentence.
    public string currentText = "";
    // The sentence the player typed (vanilla reads it back from the screen's text).
    public string playerTypedText = "";

    private readonly TerminalNode scanNode = new TerminalNode { displayText = "\n\n[scanForItems]\n\n" };
    private readonly TerminalNode unknownNode = new TerminalNode { displayText = "\n\n[There was no action supplied with the word.]\n\n" };

    // Stand-in entry: the player types a sentence and presses enter; returns what the screen shows.
    public string SubmitText(string text)
    {
        playerTypedText = text ?? "";
        TerminalNode node = ParsePlayerSentence();
        currentText = TextPostProcess(node.displayText, node);
        return currentText;
    }

    // Matches the typed sentence's first word to a keyword.
    private TerminalNode ParsePlayerSentence()
    {
        string[] words = playerTypedText.Trim().ToLowerInvariant().Split(' ');
        if (words[0] == "scan") return scanNode;
        return unknownNode;
    }

    // Fills in the page's tokens.
    private string TextPostProcess(string modifiedDisplayText, TerminalNode node)
    {
        if (modifiedDisplayText.Contains("[scanForItems]"))
        {
            int count = 0;
            int total = 0;
            bool doorsOpen = StartOfRound.Instance.shipDoorsEnabled;
            foreach (GrabbableObject item in Object.FindObjectsByType<GrabbableObject>(FindObjectsSortMode.None))
            {
                // Vanilla fault: before the doors open, the whole moon's scrap is taken as in the ship.
                if (!item.itemProperties.isScrap || item.isInShipRoom || !doorsOpen) continue;
                count++;
                // Vanilla fault: a random guess per item instead of its value.
                total += Random.Range(item.scrapValue / 2, item.scrapValue * 3 / 2 + 1);
            }
            modifiedDisplayText = modifiedDisplayText.Replace("[scanForItems]",
                $"There are {count} objects outside the ship, totalling at an approximate value of ${total}.");
        }
        return modifiedDisplayText;
    }
}
