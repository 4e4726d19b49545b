// Stand-in for the game's HUD, chat and ship monitor (HUDManager, ManualCameraRenderer, TransformAndName): plain
// vanilla behaviour, only what the plug-in uses; not the game's code. Chat lines are printed to the console.
using System.Collections.Generic;
using System.Text.RegularExpressions;
using GameNetcodeStuff;
using Steamworks;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance;
    public List<string> ChatMessageHistory = new List<string>();
    public Dictionary<Animator, PlayerControllerB> spectatingPlayerBoxes = new Dictionary<Animator, PlayerControllerB>();

    private void Awake() { Instance = this; }

    /// <summary>The chat box's send: the line goes through the server to every player.</summary>
    public void AddTextToChatOnServer(string chatMessage, int playerId = -1)
    {
        if (playerId == -1) AddTextMessageServerRpc(chatMessage);
        else AddPlayerChatMessageServerRpc(chatMessage, playerId);
    }

    public void AddPlayerChatMessageServerRpc(string chatMessage, int playerId)
    {
        AddPlayerChatMessageClientRpc(chatMessage, playerId);
    }

    public void AddPlayerChatMessageClientRpc(string chatMessage, int playerId)
    {
        AddChatMessage(chatMessage, StartOfRound.Instance.allPlayerScripts[playerId].playerUsername, playerId);
    }

    /// <summary>
    /// Each ServerRpc here calls its ClientRpc directly, unlike Netcode RPCs, so nothing crosses
    /// the network and only this instance adds the line.
    /// </summary>
    public void AddTextMessageServerRpc(string chatMessage)
    {
        AddTextMessageClientRpc(chatMessage);
    }

    public void AddTextMessageClientRpc(string chatMessage)
    {
        AddChatMessage(chatMessage);
    }

    public void AddChatMessage(string chatMessage, string nameOfUserWhoTyped = "", int playerWhoSent = -1, bool dontRepeat = false)
    {
        if (dontRepeat && ChatMessageHistory.Count > 0 && ChatMessageHistory[ChatMessageHistory.Count - 1].EndsWith(chatMessage)) return;
        string line = string.IsNullOrEmpty(nameOfUserWhoTyped) ? chatMessage : nameOfUserWhoTyped + ": " + chatMessage;
        ChatMessageHistory.Add(line);
        System.Console.WriteLine("[Chat] " + Regex.Replace(line, "</?color(=[^>]*)?>", ""));
    }

    /// <summary>Dead players' boxes are made once per player slot; an existing box is only shown again.</summary>
    public void UpdateBoxesSpectateUI()
    {
        foreach (PlayerControllerB p in StartOfRound.Instance.allPlayerScripts)
        {
            if (!p.isPlayerDead || spectatingPlayerBoxes.ContainsValue(p)) continue;
            var box = new GameObject("PlayerBox");
            Animator anim = box.AddComponent<Animator>();
            RawImage img = box.AddComponent<RawImage>();
            var label = new GameObject("Text");
            label.transform.SetParent(box.transform, false);
            label.AddComponent<TextMeshProUGUI>().text = p.playerUsername;
            if (!GameNetworkManager.Instance.disableSteam) FillImageWithSteamProfile(img, p.playerSteamId);
            spectatingPlayerBoxes[anim] = p;
        }
    }

    public static void FillImageWithSteamProfile(RawImage image, SteamId steamId, bool large = true)
    {
        // The stub gives a blank 64 x 64 texture named after the Steam id and ignores large,
        // whereas the game loads the player's Steam avatar into the image.
        image.texture = new Texture2D(64, 64) { name = "avatar " + steamId.Value };
    }
}

public class TransformAndName
{
    public Transform transform;
    public string name;
    public bool isNonPlayer;

    public TransformAndName(Transform newTransform, string newName, bool nonPlayer = false)
    {
        transform = newTransform;
        name = newName;
        isNonPlayer = nonPlayer;
    }
}

/// <summary>The ship monitor: the list of players and radar boosters it can follow.</summary>
public class ManualCameraRenderer : NetworkBehaviour
{
    public List<TransformAndName> radarTargets = new List<TransformAndName>();
    public int targetTransformIndex;

    public int AddTransformAsTargetToRadar(Transform newTargetTransform, string targetName, bool isNonPlayer = false)
    {
        radarTargets.Add(new TransformAndName(newTargetTransform, targetName, isNonPlayer));
        if (isNonPlayer) SyncOrderOfRadarBoostersInList();
        return radarTargets.Count - 1;
    }

    public void RemoveTargetFromRadar(Transform removeTransform)
    {
        radarTargets.RemoveAll(t => t.transform == removeTransform);
        if (targetTransformIndex >= radarTargets.Count) targetTransformIndex = 0;
    }

    public void ChangeNameOfTargetTransform(Transform t, string newName)
    {
        foreach (TransformAndName target in radarTargets)
            if (target.transform == t) target.name = newName;
    }

    /// <summary>Radar boosters are sorted to the front of the list, by network id.</summary>
    public void SyncOrderOfRadarBoostersInList()
    {
        TransformAndName followed = targetTransformIndex < radarTargets.Count ? radarTargets[targetTransformIndex] : null;
        var boosters = radarTargets.FindAll(t => t.isNonPlayer);
        boosters.Sort((a, b) => a.transform.GetComponent<NetworkObject>().NetworkObjectId.CompareTo(b.transform.GetComponent<NetworkObject>().NetworkObjectId));
        var players = radarTargets.FindAll(t => !t.isNonPlayer);
        radarTargets = boosters;
        radarTargets.AddRange(players);
        targetTransformIndex = Mathf.Max(0, radarTargets.IndexOf(followed));
    }

    /// <summary>The monitor switches to the next entry and shows its name.</summary>
    public void SwitchRadarTargetForward()
    {
        targetTransformIndex = (targetTransformIndex + 1) % radarTargets.Count;
        StartOfRound.Instance.mapScreenPlayerName.text = radarTargets[targetTransformIndex].name;
    }
}
