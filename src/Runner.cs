using UnityEngine;

namespace LostAndFound;

/// <summary>
/// Lives on the kept-alive runner object that Plugin.Awake creates, and ticks the plug-in once per
/// frame.
/// </summary>
internal sealed class Runner : MonoBehaviour
{
    private void Update() => Plugin.Instance.Tick();
}
