// Stand-in for the Wwise sound engine's Unity API (AkSoundEngine): event ids from names and game
// parameters (RTPCs), recorded and printed. It plays no audio.
using System;
using System.Collections.Generic;
using System.Text;

public static class AkSoundEngine
{
    public static readonly Dictionary<string, float> rtpcValues = new();

    /// <summary>Wwise's id of a name: the 32-bit FNV-1 hash of the lower-cased name.</summary>
    public static uint GetIDFromString(string name)
    {
        uint hash = 2166136261;
        foreach (var b in Encoding.UTF8.GetBytes(name.ToLowerInvariant())) hash = (hash * 16777619) ^ b;
        return hash;
    }

    public static void SetRTPCValue(string name, float value)
    {
        rtpcValues[name] = value;
        Console.WriteLine($"[Wwise] RTPC {name} = {value}");
    }
}
