/*
 * Lazily creates one hidden GameObject that survives scene loads and carries this component,
 * giving static code a host for coroutines.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace SimpleOptimize.Core;

internal sealed class CoroutineRunner : MonoBehaviour
{
    private static CoroutineRunner _instance;

    internal static CoroutineRunner Instance
    {
        get
        {
            // Unity's == treats a destroyed runner as null, so a new one is built.
            if (_instance == null)
            {
                var go = new GameObject("SimpleOptimize.CoroutineRunner");
                go.hideFlags = HideFlags.HideAndDontSave;
                DontDestroyOnLoad(go);
                _instance = go.AddComponent<CoroutineRunner>();
            }
            return _instance;
        }
    }
}
