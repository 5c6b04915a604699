// Stand-in for the multiplayer mod that the plug-in's MultiplayerTransferBridge finds at runtime:
// not the real mod. One host (server and local client at once) and its clients joined over
// LiteNetLib; named messages with server and client receivers; item sync in which the host gives
// each item it spawns a net id, announces it with its contents to the clients and pushes new
// contents on WriteObjectIntoPacket; a reach check; and the minigame-start patch that shares an
// opened minigame with the other players (here only logged). Besides the host's start and join,
// only the members that the bridge looks up are here.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using LiteNetLib;
using LiteNetLib.Utils;
using UnityEngine;

namespace Together
{
    [BepInPlugin("together", "Together", "1.0.0")]
    public sealed class TogetherPlugin : BaseUnityPlugin
    {
        internal static ManualLogSource Log;

        private void Awake()
        {
            Log = Logger;
            new Harmony("together").PatchAll(typeof(TogetherPlugin).Assembly);
        }

        private void Update() => Net.Poll();
    }

    /// <summary>A remote player as the host sees it: its connection and its body in the host's world.</summary>
    public sealed class ScavPlayer
    {
        public Body body;
        internal NetPeer peer;
    }

    public static class Net
    {
        internal const byte NamedMessage = 1, ItemSpawn = 2, ItemState = 3;
        private const string Key = "together";
        private static NetManager manager;
        private static readonly Dictionary<NetPeer, ScavPlayer> Players = new Dictionary<NetPeer, ScavPlayer>();

        public static bool IsRunning => manager != null && manager.IsRunning;
        public static bool IsServer { get; private set; }
        public static bool IsClient { get; private set; }
        public static int Port => manager?.LocalPort ?? 0;

        /// <summary>Hosts on the port (0 picks a free one); the host is server and client at once.</summary>
        public static void StartHost(int port)
        {
            Create();
            IsServer = IsClient = manager.Start(port);
        }

        public static void Join(string address, int port)
        {
            Create();
            IsClient = manager.Start();
            manager.Connect(address, port, Key);
        }

        private static void Create()
        {
            EventBasedNetListener listener = new EventBasedNetListener();
            listener.ConnectionRequestEvent += request => request.AcceptIfKey(Key);
            listener.PeerConnectedEvent += peer =>
            {
                TogetherPlugin.Log.LogInfo($"connected to {peer}");
                if (!IsServer)
                    return;
                Players[peer] = new ScavPlayer { peer = peer, body = new GameObject("ScavPlayer").AddComponent<Body>() };
                ItemSync.AnnounceAll(peer);
            };
            listener.PeerDisconnectedEvent += (peer, info) =>
            {
                if (Players.Remove(peer, out ScavPlayer player))
                    UnityEngine.Object.Destroy(player.body.gameObject);
            };
            listener.NetworkReceiveEvent += (peer, reader, channel, delivery) =>
            {
                byte kind = reader.GetByte();
                if (kind == NamedMessage)
                    Multiplayer.Receive(IsServer ? Players[peer] : null, reader);
                else if (!IsServer)
                    ItemSync.Receive(kind, reader);
                reader.Recycle();
            };
            manager = new NetManager(listener);
        }

        internal static void Poll()
        {
            if (!IsRunning)
                return;
            if (IsServer)
                ItemSync.AnnounceNew();
            manager.PollEvents();
        }

        public static void Client_Send(DeliveryMethod method, NetDataWriter writer) => manager.FirstPeer?.Send(writer, method);

        public static void Server_SendTo(DeliveryMethod method, NetDataWriter writer, ScavPlayer player) => player.peer.Send(writer, method);

        internal static void Server_SendToAll(NetDataWriter writer) => manager.SendToAll(writer, DeliveryMethod.ReliableOrdered);
    }

    public static class Multiplayer
    {
        private static readonly Dictionary<string, Action<ScavPlayer, NetDataReader>> ServerReceivers = new Dictionary<string, Action<ScavPlayer, NetDataReader>>();
        private static readonly Dictionary<string, Action<NetDataReader>> ClientReceivers = new Dictionary<string, Action<NetDataReader>>();

        public static NetDataWriter CreateNamedWriter(string name)
        {
            NetDataWriter writer = new NetDataWriter();
            writer.Put(Net.NamedMessage);
            writer.Put(name);
            return writer;
        }

        public static void RegisterCustomServerReceiver(string name, Action<ScavPlayer, NetDataReader> receiver) => ServerReceivers[name] = receiver;

        public static void RegisterCustomClientReceiver(string name, Action<NetDataReader> receiver) => ClientReceivers[name] = receiver;

        /// <summary>The host hands a client's message to the server receiver; a client, the host's to the client one.</summary>
        internal static void Receive(ScavPlayer sender, NetDataReader reader)
        {
            string name = reader.GetString();
            if (sender != null && ServerReceivers.TryGetValue(name, out Action<ScavPlayer, NetDataReader> server))
                server(sender, reader);
            else if (sender == null && ClientReceivers.TryGetValue(name, out Action<NetDataReader> client))
                client(reader);
        }
    }

    public struct NetId
    {
        public ushort id;
        public NetId(ushort id) { this.id = id; }
    }

    public sealed class SyncInfo
    {
        public NetId syncId;
        public GameObject go;
        internal bool announced;

        public bool IsDestroyed => !go;

        /// <summary>Pushes the item's contents to every client now.</summary>
        public void WriteObjectIntoPacket()
        {
            if (Net.IsServer)
                Net.Server_SendToAll(ItemSync.Write(this, Net.ItemState));
        }
    }

    public static class NetObjectRegistry
    {
        /// <summary>Sync entries by object (read by clients) and by net id (read by the host).</summary>
        public static readonly Dictionary<GameObject, SyncInfo> SyncRegistry = new Dictionary<GameObject, SyncInfo>();
        public static readonly Dictionary<NetId, SyncInfo> NetIdToSyncInfoDict = new Dictionary<NetId, SyncInfo>();

        internal static SyncInfo Register(GameObject go, ushort id)
        {
            SyncInfo info = new SyncInfo { syncId = new NetId(id), go = go };
            SyncRegistry[go] = info;
            NetIdToSyncInfoDict[info.syncId] = info;
            return info;
        }
    }

    [HarmonyPatch(typeof(Utils), nameof(Utils.Create), typeof(string), typeof(Vector2), typeof(float))]
    public static class ItemSync
    {
        private static ushort lastId;

        /// <summary>The host gives every item it spawns the next net id; clients learn it from the host.</summary>
        private static void Postfix(GameObject __result)
        {
            if (Net.IsServer)
                NetObjectRegistry.Register(__result, ++lastId);
        }

        public static bool CheckIfBodyReachThisItem(SyncInfo info, Body body, float range, bool silent) =>
            info != null && !info.IsDestroyed && body
            && Vector2.Distance(body.transform.position, info.go.transform.position) <= range;

        /// <summary>Items spawned since the last tick go to every client, named and filled as they are now.</summary>
        internal static void AnnounceNew()
        {
            foreach (SyncInfo info in NetObjectRegistry.NetIdToSyncInfoDict.Values.Where(i => !i.announced && !i.IsDestroyed))
            {
                Net.Server_SendToAll(Write(info, Net.ItemSpawn));
                info.announced = true;
            }
        }

        internal static void AnnounceAll(NetPeer peer)
        {
            foreach (SyncInfo info in NetObjectRegistry.NetIdToSyncInfoDict.Values.Where(i => i.announced && !i.IsDestroyed))
                peer.Send(Write(info, Net.ItemSpawn), DeliveryMethod.ReliableOrdered);
        }

        internal static NetDataWriter Write(SyncInfo info, byte kind)
        {
            NetDataWriter writer = new NetDataWriter();
            writer.Put(kind);
            writer.Put(info.syncId.id);
            writer.Put(info.go.GetComponent<Item>().id);
            writer.Put(info.go.name);
            writer.Put(info.go.transform.position.x);
            writer.Put(info.go.transform.position.y);
            List<LiquidStack> stacks = info.go.GetComponent<WaterContainerItem>()?.stack ?? new List<LiquidStack>();
            writer.Put((byte)stacks.Count);
            foreach (LiquidStack stack in stacks)
            {
                writer.Put(stack.liquidId);
                writer.Put(stack.amount);
            }
            return writer;
        }

        /// <summary>A client creates an announced item under the host's net id, and takes the contents the host sends.</summary>
        internal static void Receive(byte kind, NetDataReader reader)
        {
            NetId id = new NetId(reader.GetUShort());
            string itemId = reader.GetString();
            string name = reader.GetString();
            Vector2 position = new Vector2(reader.GetFloat(), reader.GetFloat());
            if (!NetObjectRegistry.NetIdToSyncInfoDict.TryGetValue(id, out SyncInfo info))
            {
                if (kind != Net.ItemSpawn)
                    return;
                GameObject go = Utils.Create(itemId, position, 0f);
                go.name = name;
                info = NetObjectRegistry.Register(go, id.id);
            }
            if (!info.go.TryGetComponent(out WaterContainerItem container))
                return;
            container.stack.Clear();
            for (int count = reader.GetByte(); count > 0; count--)
                container.stack.Add(new LiquidStack(reader.GetString(), reader.GetFloat()));
            container.UpdateCondition();
        }
    }

    /// <summary>Shares a minigame that a player opens with the other players.</summary>
    [HarmonyPatch(typeof(MinigameBase), nameof(MinigameBase.StartMinigame))]
    public static class MinigameBase_StartMinigame_MultiplayerPatch
    {
        public static void Postfix(Minigame minigame)
        {
            if (Net.IsRunning)
                TogetherPlugin.Log.LogInfo($"sharing {minigame?.GetType().Name} with the other players");
        }
    }
}
