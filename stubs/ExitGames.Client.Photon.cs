/*
 * Stand-in for Photon's common types: the Hashtable that properties and events travel in, an
 * event as the client receives it, and the reliable send option.
 */
using System.Collections.Generic;

namespace ExitGames.Client.Photon;

// A missing key reads null, as in Photon.
public class Hashtable : Dictionary<object, object?>
{
    public new object? this[object key]
    {
        get => TryGetValue(key, out var value) ? value : null;
        set => base[key] = value;
    }
}

public class EventData
{
    public byte Code { get; set; }
    public object? CustomData { get; set; }
    public int Sender { get; set; }
}

public struct SendOptions
{
    public static readonly SendOptions SendReliable = new();
}
