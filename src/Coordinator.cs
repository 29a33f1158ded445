/*
 * Runs both sides of the join handshake every frame once a RunManager exists, and passes the
 * host's ready event on to the joiner. The Photon event handler is attached on the first such
 * frame. OnDestroy detaches it only if it was attached.
 */
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace MidGameJoin;

// Drives the host's and the joiner's ticks once a run exists, and delivers the
// host's ready message to the joiner.
internal sealed class Coordinator : MonoBehaviour
{
    /// <summary>
    /// Set in Awake. Host starts its Admit coroutines on this object, so it must exist before any
    /// arrival is admitted.
    /// </summary>
    internal static Coordinator Instance { get; private set; } = null!;

    bool subscribed;

    void Awake()
    {
        Instance = this;
    }

    void Update()
    {
        if (!RunManager.instance) return;

        if (!subscribed)
        {
            PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
            subscribed = true;
        }

        Host.Tick();
        Joiner.Tick();
    }

    void OnDestroy()
    {
        if (subscribed) PhotonNetwork.NetworkingClient.EventReceived -= OnEvent;
    }

    // --- delivery ---

    // Only a ready message sent by the master client is passed on.
    static void OnEvent(EventData photonEvent)
    {
        // ReadyEventCode is the event that Host.SendReady raises, and it puts Version under
        // KeyVersion. Any other event or payload is dropped here.
        if (photonEvent.Code != Protocol.ReadyEventCode) return;
        if (photonEvent.CustomData is not Hashtable data) return;
        if (data[Protocol.KeyVersion] is not Protocol.Version) return;

        var sender = PhotonNetwork.CurrentRoom?.GetPlayer(photonEvent.Sender);
        if (sender != null && sender.IsMasterClient) Joiner.OnReady(data);
    }
}
