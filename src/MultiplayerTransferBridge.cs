/*
 * Connects the liquid-transfer minigame to a multiplayer mod that is found only at runtime through
 * reflection on the assembly defining Together.Net. InitializeIfAvailable binds that mod's
 * named-message writer, send and receiver-registration methods and registers one server and one
 * client receiver on a single channel. A client serializes a commit request and sends it reliably
 * ordered. The host deserializes it, checks player, identity, reach, contents, capacity and
 * volume, rewrites the container stacks, publishes item sync and replies with acceptance or a
 * reason. GetRoute chooses between a local, host, client or unavailable commit, and all state is
 * static: cached reflection handles, the initialized flag and a bounded record of applied request
 * IDs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace RealisticLiquidTransfer
{
    internal static class MultiplayerTransferBridge
    {
        /// <summary>
        /// Every named writer and both receivers use this one string, so host and client must agree
        /// on it exactly or packets never reach the handlers.
        /// </summary>
        private const string ChannelName = "realliquidtransfer.commit.v1";
        /// <summary>
        /// Written as the first byte of every request and response; readers reject any other value.
        /// </summary>
        private const byte ProtocolVersion = 1;
        /// <summary>
        /// The second byte tells a request from a response, so a packet meant for the other
        /// direction is rejected instead of being misparsed.
        /// </summary>
        private const byte RequestMessage = 1;
        private const byte ResponseMessage = 2;
        /// <summary>
        /// The 16 KiB limit is checked when serializing, when a payload is read off the wire and
        /// again before deserializing.
        /// </summary>
        private const int MaximumPayloadSize = 16 * 1024;
        /// <summary>
        /// A composition's entry count is written as a single byte, and this cap of 64 is enforced
        /// both by WriteAmounts and by ReadAmounts.
        /// </summary>
        private const int MaximumLiquidEntries = 64;
        /// <summary>
        /// Shared slack, in the same millilitre units as the amounts, for the composition match,
        /// the capacity check and the volume check; for example, an expected 100 matches an actual
        /// 100.015.
        /// </summary>
        private const float AmountTolerance = 0.02f;
        /// <summary>
        /// The set answers "already applied?" lookups, while the list keeps insertion order so
        /// RememberRequest can evict the oldest ID once more than 256 are held.
        /// </summary>
        private static readonly HashSet<Guid> AppliedRequests = new HashSet<Guid>();
        private static readonly List<Guid> AppliedRequestOrder = new List<Guid>();

        /// <summary>
        /// These handles are filled by InitializeIfAvailable and are usable only while initialized
        /// is true.
        /// </summary>
        private static Assembly multiplayerAssembly;
        private static Type multiplayerType;
        private static Type netType;
        private static MethodInfo createNamedWriter;
        private static MethodInfo registerServerReceiver;
        private static MethodInfo registerClientReceiver;
        private static MethodInfo clientSend;
        private static MethodInfo serverSendTo;
        private static MethodInfo writerPutBytes;
        private static MethodInfo readerGetBytes;
        /// <summary>
        /// This is not among the required handles, so initialization can succeed without it;
        /// IsReachable then reports every container as out of reach.
        /// </summary>
        private static MethodInfo itemReachCheck;
        private static Type deliveryMethodType;
        /// <summary>
        /// A boxed DeliveryMethod value passed as the first argument of both send methods.
        /// </summary>
        private static object reliableOrdered;
        private static bool initialized;
        /// <summary>
        /// Holds the assembly whose initialization threw, so the same assembly object is not
        /// retried on every call, while a different loaded assembly may still try.
        /// </summary>
        private static Assembly failedAssembly;
        /// <summary>
        /// Set before the patch attempt, so the patch is tried at most once per assembly instance
        /// even when it fails.
        /// </summary>
        private static Assembly minigameSyncCompatibilityAttemptedAssembly;
        private static string lastDetectionState;
        /// <summary>
        /// Holds the previous route description so that only a changed description replaces it.
        /// </summary>
        private static string lastRouteState;

        /// <summary>
        /// Reads the static Together.Net.IsRunning property; no multiplayer assembly or no
        /// Together.Net type counts as no session.
        /// </summary>
        internal static bool IsMultiplayerSessionRunning
        {
            get
            {
                Assembly assembly = FindMultiplayerAssembly();
                if (assembly == null)
                    return false;

                Type type = assembly.GetType("Together.Net", throwOnError: false);
                if (type == null)
                    return false;

                try
                {
                    return ReadBooleanProperty(type, "IsRunning");
                }
                catch (Exception exception)
                {
                    // If the mod is present but state cannot be read, choose the
                    // safer multiplayer path: skipping a tutorial is recoverable,
                    // one peer creating a local-only liquid transfer is not.
                    Plugin.ReportNetworkWarning($"Could not detect multiplayer state for debug startup; skipping tutorial to be safe: {exception}");
                    return true;
                }
            }
        }

        /// <summary>
        /// Installs a Harmony prefix on the multiplayer mod's minigame-start postfix, so that
        /// postfix is skipped only for liquid-transfer minigames; any failure is reported as a
        /// warning and leaves the postfix unpatched.
        /// </summary>
        internal static void PatchMinigameSyncCompatibility(Harmony harmony)
        {
            Assembly assembly = FindMultiplayerAssembly();
            if (assembly == null || assembly == minigameSyncCompatibilityAttemptedAssembly)
                return;

            minigameSyncCompatibilityAttemptedAssembly = assembly;
            try
            {
                MethodInfo postfix = assembly
                    .GetType("Together.MinigameBase_StartMinigame_MultiplayerPatch", throwOnError: false)
                    ?.GetMethod("Postfix", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                // Harmony hands a prefix the patched method's argument of the same name, so the
                // postfix must have a parameter named minigame of type Minigame, or the gate would
                // have nothing to test.
                if (postfix == null || !postfix.GetParameters().Any(parameter =>
                    parameter.Name == "minigame" && parameter.ParameterType == typeof(Minigame)))
                    throw new MissingMethodException("Could not find Together's multiplayer minigame-start postfix.");

                // The host and the peer who opened the transfer already share
                // one authoritative, validated container operation. They must
                // not additionally start Together's minigame state-sync UI.
                // Returning false prevents that synchronization; every other
                // minigame still uses Together's original behavior.
                MethodInfo gate = typeof(MultiplayerTransferBridge).GetMethod(
                    "ShouldRunTogetherMinigamePatch", BindingFlags.Static | BindingFlags.NonPublic);
                harmony.Patch(postfix, prefix: new HarmonyMethod(gate));
            }
            catch (Exception exception)
            {
                Plugin.ReportNetworkWarning($"Could not suppress Together's minigame synchronization for RLT: {exception}");
            }
        }

        // Harmony reads this private static method for Together's match:
        // true means run Together's patch, false means skip it.
        private static bool ShouldRunTogetherMinigamePatch(Minigame minigame)
        {
            // Only LiquidTransferMinigame instances are blocked; a null minigame fails the type
            // test, so the postfix still runs for it.
            return !(minigame is LiquidTransferMinigame);
        }

        /// <summary>
        /// Binds the multiplayer API by name and signature, then registers the receivers;
        /// registration happens only after every required handle has been found, and initialized
        /// becomes true only when both registrations return.
        /// </summary>
        internal static void InitializeIfAvailable()
        {
            Assembly assembly = FindMultiplayerAssembly();
            if (assembly == null)
                return;

            // Permit a corrected build to retry inside an already-running game.
            if (initialized || assembly == failedAssembly)
                return;

            try
            {
                multiplayerAssembly = assembly;
                // throwOnError makes a missing type throw into the catch block below, which
                // records the failed assembly.
                multiplayerType = assembly.GetType("Together.Multiplayer", throwOnError: true);
                netType = assembly.GetType("Together.Net", throwOnError: true);
                createNamedWriter = FindStaticMethod(multiplayerType, "CreateNamedWriter", parameters =>
                    parameters.Length == 1 && parameters[0].ParameterType == typeof(string));
                registerServerReceiver = FindReceiverRegistration(multiplayerType, callbackParameterCount: 2);
                registerClientReceiver = FindReceiverRegistration(multiplayerType, callbackParameterCount: 1);
                deliveryMethodType = FindDeliveryMethodType(assembly);
                // If the DeliveryMethod type was not found, Enum.Parse throws here and
                // initialization fails.
                reliableOrdered = Enum.Parse(deliveryMethodType, "ReliableOrdered");

                // The writer type used below comes from this method's return type, so it has to
                // exist before anything else is bound.
                if (createNamedWriter == null)
                    throw new MissingMethodException(multiplayerType.FullName, "CreateNamedWriter(string)");

                Type writerType = createNamedWriter.ReturnType;
                Type readerType = FindReaderType(assembly);
                writerPutBytes = writerType.GetMethod("PutBytesWithLength", BindingFlags.Public | BindingFlags.Instance, null, new[] { typeof(byte[]) }, null);
                readerGetBytes = readerType.GetMethod("GetBytesWithLength", BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
                clientSend = FindSendMethod(netType, "Client_Send", writerType, deliveryMethodType, null);
                // The third parameter must be the ScavPlayer type, because HandleServerMessage
                // later passes the sender object it received straight into this call.
                serverSendTo = FindSendMethod(netType, "Server_SendTo", writerType, deliveryMethodType, assembly.GetType("Together.ScavPlayer", throwOnError: true));
                itemReachCheck = FindItemReachCheck(assembly);

                if (createNamedWriter == null || registerServerReceiver == null || registerClientReceiver == null || writerPutBytes == null || readerGetBytes == null || clientSend == null || serverSendTo == null)
                    throw new MissingMethodException("The multiplayer mod's named-message API is incomplete.");

                // CreateReceiver adapts each object[] handler to the exact delegate type that the
                // registration method expects.
                Delegate serverReceiver = CreateReceiver(registerServerReceiver, typeof(MultiplayerTransferBridge).GetMethod(nameof(HandleServerMessage), BindingFlags.Static | BindingFlags.NonPublic));
                Delegate clientReceiver = CreateReceiver(registerClientReceiver, typeof(MultiplayerTransferBridge).GetMethod(nameof(HandleClientMessage), BindingFlags.Static | BindingFlags.NonPublic));
                // The server callback receives a sender and a reader, and the client callback
                // receives only a reader, both on the same channel.
                registerServerReceiver.Invoke(null, new object[] { ChannelName, serverReceiver });
                registerClientReceiver.Invoke(null, new object[] { ChannelName, clientReceiver });
                initialized = true;
            }
            catch (Exception exception)
            {
                failedAssembly = assembly;
                initialized = false;
                Plugin.ReportNetworkError($"Could not initialize multiplayer liquid-transfer integration: {exception}");
            }
        }

        /// <summary>
        /// Checks run in a fixed order: no assembly, no Net type or not running gives Local;
        /// running without integration or without a role gives Unavailable; IsServer wins over
        /// IsClient, so a host with server=true and client=true gets Host.
        /// </summary>
        internal static TransferCommitRoute GetRoute()
        {
            Assembly assembly = FindMultiplayerAssembly();
            if (assembly == null)
                return LogRoute(TransferCommitRoute.Local, "multiplayer assembly not loaded");

            InitializeIfAvailable();

            // This local read does not use the cached field, so the running check works even when
            // initialization failed.
            Type netType = assembly.GetType("Together.Net", throwOnError: false);
            if (netType == null)
                return LogRoute(TransferCommitRoute.Local, "Together.Net type not found");

            try
            {
                if (!ReadBooleanProperty(netType, "IsRunning"))
                    return LogRoute(TransferCommitRoute.Local, "multiplayer is not running");

                if (!initialized)
                    return LogRoute(TransferCommitRoute.Unavailable, "multiplayer is running but integration is not initialized");

                bool isServer = ReadBooleanProperty(netType, "IsServer");
                bool isClient = ReadBooleanProperty(netType, "IsClient");
                if (isServer)
                    return LogRoute(TransferCommitRoute.Host, $"running=true, server=true, client={isClient}");
                if (isClient)
                    return LogRoute(TransferCommitRoute.Client, "running=true, server=false, client=true");
                return LogRoute(TransferCommitRoute.Unavailable, "running=true, but neither server nor client");
            }
            catch (Exception exception)
            {
                // A mod exists, but its state cannot be trusted. Fail closed
                // rather than accidentally mutating only the local container.
                Plugin.ReportNetworkError($"Could not determine multiplayer liquid-transfer route: {exception}");
                return LogRoute(TransferCommitRoute.Unavailable, $"role detection failed: {exception.Message}");
            }
        }

        /// <summary>
        /// Looks up the container's GameObject in the client sync registry and reads its id and
        /// version; an absent container, an unregistered object, a destroyed sync entry or an id of
        /// 0 returns false, with both outputs left at 0.
        /// </summary>
        internal static bool TryCaptureClientSyncIdentity(WaterContainerItem container, out ushort syncId, out byte version)
        {
            syncId = 0;
            version = 0;
            if (!container)
                return false;

            if (!TryGetClientSyncInfo(container.gameObject, out object syncInfo))
                return false;
            if (!TryGetSyncIdentity(syncInfo, out syncId, out version))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// A syncId of 0 means "capture now"; a nonzero id is used with the supplied version
        /// unchanged. The expected and target lists are stored by reference.
        /// </summary>
        internal static bool TryCreateChange(WaterContainerItem container, ushort syncId, byte version, List<LiquidAmount> expected, List<LiquidAmount> target, out ContainerLiquidChange change)
        {
            change = null;
            if (syncId == 0 && !TryCaptureClientSyncIdentity(container, out syncId, out version))
                return false;
            if (expected == null || target == null)
                return false;

            change = new ContainerLiquidChange
            {
                SyncId = syncId,
                Version = version,
                Expected = expected,
                Target = target
            };
            return true;
        }

        /// <summary>
        /// Returning true means only that Client_Send accepted the packet; the host's verdict
        /// arrives later in HandleClientMessage. Serialization failures, such as too many entries
        /// or an oversized payload, are caught and return false.
        /// </summary>
        internal static bool SendCommit(LiquidTransferCommitRequest request)
        {
            if (!initialized || request == null)
                return false;

            try
            {
                object writer = CreateNamedWriter(SerializeRequest(request));
                // The argument order of delivery method then writer matches the parameter shape
                // that FindSendMethod required.
                clientSend.Invoke(null, new[] { reliableOrdered, writer });
                return true;
            }
            catch (Exception exception)
            {
                Plugin.ReportNetworkError($"Could not send multiplayer liquid-transfer commit: {exception}");
                return false;
            }
        }

        /// <summary>
        /// Scans the loaded assemblies on every call and returns the first one that defines
        /// Together.Net.
        /// </summary>
        private static Assembly FindMultiplayerAssembly()
        {
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                if (assembly.GetType("Together.Net", throwOnError: false) != null)
                    return assembly;
            return null;
        }

        private static string GetAssemblyLocation(Assembly assembly)
        {
            try
            {
                // Dynamic assemblies have an empty Location, so a placeholder is returned instead.
                return string.IsNullOrEmpty(assembly.Location) ? "<dynamic>" : assembly.Location;
            }
            catch (NotSupportedException)
            {
                return "<unavailable>";
            }
        }

        private static string DescribeMethod(MethodInfo method)
        {
            return method == null ? "<missing>" : method.ToString();
        }

        /// <summary>
        /// The Conditional attribute removes every call to this method unless
        /// LIQUID_TRANSFER_DEBUG_LOGGING is defined at compile time.
        /// </summary>
        [System.Diagnostics.Conditional("LIQUID_TRANSFER_DEBUG_LOGGING")]
        private static void LogDetectionState(string state)
        {
            if (string.Equals(lastDetectionState, state, StringComparison.Ordinal))
                return;

            lastDetectionState = state;
        }

        /// <summary>
        /// Returns the route unchanged so callers can return it directly, and stores the
        /// description only when it differs from the previous one.
        /// </summary>
        private static TransferCommitRoute LogRoute(TransferCommitRoute route, string details)
        {
            string requestedState = $"Multiplayer transfer route: {route} ({details}).";
            if (!string.Equals(lastRouteState, requestedState, StringComparison.Ordinal))
            {
                lastRouteState = requestedState;
            }
            return route;
        }

        /// <summary>
        /// Renders each entry as id=amount with two decimals in ml, or a placeholder for a null
        /// list.
        /// </summary>
        private static string FormatComposition(List<LiquidAmount> amounts)
        {
            return amounts == null
                ? "<missing>"
                : string.Join(", ", amounts.Select(entry => $"{entry.LiquidId}={entry.Amount:F2} ml"));
        }

        /// <summary>
        /// Returns the first public or non-public static method, in reflection order, whose name
        /// matches and whose parameters pass the predicate.
        /// </summary>
        private static MethodInfo FindStaticMethod(Type type, string name, Predicate<ParameterInfo[]> parameterMatch)
        {
            foreach (MethodInfo method in type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static))
                if (method.Name == name && parameterMatch(method.GetParameters()))
                    return method;
            return null;
        }

        /// <summary>
        /// A callback count of 2 selects the server registration (sender, reader) and 1 selects the
        /// client one; the second parameter must be a delegate whose Invoke takes that many
        /// arguments.
        /// </summary>
        private static MethodInfo FindReceiverRegistration(Type type, int callbackParameterCount)
        {
            return FindStaticMethod(type, callbackParameterCount == 2 ? "RegisterCustomServerReceiver" : "RegisterCustomClientReceiver", parameters =>
            {
                if (parameters.Length != 2 || parameters[0].ParameterType != typeof(string) || !typeof(Delegate).IsAssignableFrom(parameters[1].ParameterType))
                    return false;
                MethodInfo invoke = parameters[1].ParameterType.GetMethod("Invoke");
                return invoke != null && invoke.GetParameters().Length == callbackParameterCount;
            });
        }

        /// <summary>
        /// Prefers a separately loaded LiteNetLib assembly and falls back to a copy of the type
        /// inside the multiplayer assembly.
        /// </summary>
        private static Type FindDeliveryMethodType(Assembly assembly)
        {
            return FindLiteNetLibAssembly(assembly)?.GetType("LiteNetLib.DeliveryMethod", throwOnError: false)
                   ?? assembly.GetType("LiteNetLib.DeliveryMethod", throwOnError: false);
        }

        private static Type FindReaderType(Assembly assembly)
        {
            return FindLiteNetLibAssembly(assembly)?.GetType("LiteNetLib.Utils.NetDataReader", throwOnError: false)
                   ?? assembly.GetType("LiteNetLib.Utils.NetDataReader", throwOnError: false);
        }

        /// <summary>
        /// Matches an already loaded assembly by its simple name first; otherwise it loads
        /// LiteNetLib.dll from the multiplayer assembly's folder if that file exists.
        /// </summary>
        private static Assembly FindLiteNetLibAssembly(Assembly assembly)
        {
            Assembly loaded = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(candidate => candidate.GetName().Name == "LiteNetLib");
            if (loaded != null)
                return loaded;

            string directory = System.IO.Path.GetDirectoryName(assembly.Location);
            string candidatePath = System.IO.Path.Combine(directory, "LiteNetLib.dll");
            return System.IO.File.Exists(candidatePath) ? Assembly.LoadFrom(candidatePath) : null;
        }

        /// <summary>
        /// Accepts (delivery, writer) for the client send and (delivery, writer, target) for the
        /// server send, comparing unwrapped types so that by-reference parameters still match.
        /// </summary>
        private static MethodInfo FindSendMethod(Type type, string name, Type writerType, Type deliveryType, Type targetType)
        {
            foreach (MethodInfo method in type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static))
            {
                if (method.Name != name)
                    continue;
                ParameterInfo[] parameters = method.GetParameters();
                if (parameters.Length != (targetType == null ? 2 : 3))
                    continue;
                if (Unwrap(parameters[0].ParameterType) != deliveryType || Unwrap(parameters[1].ParameterType) != writerType)
                    continue;
                if (targetType != null && Unwrap(parameters[2].ParameterType) != targetType)
                    continue;
                return method;
            }
            return null;
        }

        private static Type Unwrap(Type type)
        {
            return type.IsByRef ? type.GetElementType() : type;
        }

        /// <summary>
        /// Compiles a lambda of the registration's delegate type that boxes every argument into an
        /// object[] and calls the handler; for a (sender, reader) delegate it becomes (a, b) =&gt;
        /// HandleServerMessage(new object[] { a, b }).
        /// </summary>
        private static Delegate CreateReceiver(MethodInfo registration, MethodInfo handler)
        {
            Type delegateType = registration.GetParameters()[1].ParameterType;
            ParameterInfo[] parameters = delegateType.GetMethod("Invoke").GetParameters();
            ParameterExpression[] callbackParameters = new ParameterExpression[parameters.Length];
            Expression[] objectParameters = new Expression[parameters.Length];
            for (int index = 0; index < parameters.Length; index += 1)
            {
                callbackParameters[index] = Expression.Parameter(parameters[index].ParameterType);
                objectParameters[index] = Expression.Convert(callbackParameters[index], typeof(object));
            }

            // The source assemblies evolve between releases. Receiving generic
            // references and inspecting fields at runtime keeps this bridge
            // compatible with any multiplayer API version that preserves the
            // documented named-message shape.
            MethodCallExpression body = Expression.Call(handler, Expression.NewArrayInit(typeof(object), objectParameters));
            return Expression.Lambda(delegateType, body, callbackParameters).Compile();
        }

        /// <summary>
        /// Matches the reach check by name and four parameters; the first is compared by type name
        /// alone because the SyncInfo type is not referenced at compile time.
        /// </summary>
        private static MethodInfo FindItemReachCheck(Assembly assembly)
        {
            Type itemSyncType = assembly.GetType("Together.ItemSync", throwOnError: false);
            if (itemSyncType == null)
                return null;
            foreach (MethodInfo method in itemSyncType.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static))
            {
                ParameterInfo[] parameters = method.GetParameters();
                if (method.Name == "CheckIfBodyReachThisItem" && parameters.Length == 4
                    && parameters[0].ParameterType.Name == "SyncInfo"
                    && parameters[1].ParameterType == typeof(Body)
                    && parameters[2].ParameterType == typeof(float)
                    && parameters[3].ParameterType == typeof(bool))
                {
                    return method;
                }
            }
            return null;
        }

        /// <summary>
        /// Throws MissingMemberException when the static property is absent or not bool; both
        /// callers catch it and pick a fallback route.
        /// </summary>
        private static bool ReadBooleanProperty(Type type, string name)
        {
            PropertyInfo property = type.GetProperty(name, BindingFlags.Public | BindingFlags.Static);
            if (property == null || property.PropertyType != typeof(bool))
                throw new MissingMemberException(type.FullName, name);
            return (bool)property.GetValue(null, null);
        }

        /// <summary>
        /// The registry is keyed by GameObject; a missing registry, a registry that is not an
        /// IDictionary, an unregistered object or a null entry all return false.
        /// </summary>
        private static bool TryGetClientSyncInfo(GameObject gameObject, out object syncInfo)
        {
            syncInfo = null;
            // TryGetValue is intentionally absent from this .NET Framework
            // IDictionary view; Contains and the indexer are distinct ordinary
            // reads of the same client-owned sync registry.
            Type registryType = multiplayerAssembly?.GetType("Together.NetObjectRegistry", throwOnError: false);
            object registry = registryType?.GetField("SyncRegistry", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)?.GetValue(null);
            if (!(registry is System.Collections.IDictionary dictionary) || !dictionary.Contains(gameObject))
                return false;
            syncInfo = dictionary[gameObject];
            return syncInfo != null;
        }

        /// <summary>
        /// Reads IsDestroyed, syncId.id and Version through ReadMember; a missing Version converts
        /// to 0, and an id of 0 counts as having no identity.
        /// </summary>
        private static bool TryGetSyncIdentity(object syncInfo, out ushort syncId, out byte version)
        {
            syncId = 0;
            version = 0;
            if (syncInfo == null)
                return false;

            object destroyed = ReadMember(syncInfo, "IsDestroyed");
            if (destroyed is true)
                return false;
            object syncIdValue = ReadMember(ReadMember(syncInfo, "syncId"), "id");
            if (syncIdValue == null)
                return false;
            syncId = Convert.ToUInt16(syncIdValue);
            version = Convert.ToByte(ReadMember(syncInfo, "Version"));
            return syncId != 0;
        }

        /// <summary>
        /// Looks for a field first and then a property, public or not; a null instance or a missing
        /// member yields null.
        /// </summary>
        private static object ReadMember(object instance, string name)
        {
            if (instance == null)
                return null;
            Type type = instance.GetType();
            FieldInfo field = type.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (field != null)
                return field.GetValue(instance);
            PropertyInfo property = type.GetProperty(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            return property?.GetValue(instance, null);
        }

        /// <summary>
        /// The host registry is keyed by a net-id type, so the key is built from the dictionary's
        /// first generic argument through a constructor taking the ushort id.
        /// </summary>
        private static object FindServerSyncInfo(ushort syncId)
        {
            Type registryType = multiplayerAssembly?.GetType("Together.NetObjectRegistry", throwOnError: false);
            object registryValue = registryType?.GetField("NetIdToSyncInfoDict", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)?.GetValue(null);
            if (!(registryValue is System.Collections.IDictionary registry))
                return null;

            Type keyType = registry.GetType().GetGenericArguments()[0];
            object key = Activator.CreateInstance(keyType, syncId);
            return registry.Contains(key) ? registry[key] : null;
        }

        /// <summary>
        /// Merges stacks of the same liquid and drops null stacks, blank ids and amounts of zero or
        /// less; stacks water 30, water 20 and oil 0 become [water=50].
        /// </summary>
        private static List<LiquidAmount> CaptureComposition(WaterContainerItem container)
        {
            Dictionary<string, float> totals = new Dictionary<string, float>(StringComparer.Ordinal);
            foreach (LiquidStack stack in container.stack)
            {
                if (stack == null || string.IsNullOrWhiteSpace(stack.liquidId) || stack.amount <= 0f)
                    continue;
                totals.TryGetValue(stack.liquidId, out float existing);
                totals[stack.liquidId] = existing + stack.amount;
            }

            List<LiquidAmount> amounts = new List<LiquidAmount>(totals.Count);
            foreach (KeyValuePair<string, float> pair in totals)
                amounts.Add(new LiquidAmount(pair.Key, pair.Value));
            return amounts;
        }

        /// <summary>
        /// Layout: version byte, message byte, 16-byte GUID, DrainOnly, NoLiquidLoss, receiver
        /// change, then the source change unless drain-only; DeserializeRequest reads exactly this
        /// order.
        /// </summary>
        private static byte[] SerializeRequest(LiquidTransferCommitRequest request)
        {
            using (System.IO.MemoryStream stream = new System.IO.MemoryStream())
            using (System.IO.BinaryWriter writer = new System.IO.BinaryWriter(stream, System.Text.Encoding.UTF8, leaveOpen: true))
            {
                writer.Write(ProtocolVersion);
                writer.Write(RequestMessage);
                writer.Write(request.RequestId.ToByteArray());
                writer.Write(request.DrainOnly);
                writer.Write(request.NoLiquidLoss);
                WriteChange(writer, request.Receiver);
                if (!request.DrainOnly)
                    WriteChange(writer, request.Source);
                writer.Flush();
                // The size is checked after Flush so that every buffered byte is counted.
                if (stream.Length > MaximumPayloadSize)
                    throw new System.IO.InvalidDataException("Liquid-transfer request exceeded the payload limit.");
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Each change is written as a ushort id, a byte version, the expected list and then the
        /// target list.
        /// </summary>
        private static void WriteChange(System.IO.BinaryWriter writer, ContainerLiquidChange change)
        {
            writer.Write(change.SyncId);
            writer.Write(change.Version);
            WriteAmounts(writer, change.Expected);
            WriteAmounts(writer, change.Target);
        }

        private static string FormatChange(ContainerLiquidChange change)
        {
            return change == null
                ? "<missing>"
                : $"syncId={change.SyncId}/v{change.Version}, current=[{FormatComposition(change.Expected)}], " +
                  $"target=[{FormatComposition(change.Target)}]";
        }

        /// <summary>
        /// BinaryWriter prefixes each string with its length and writes the float as four bytes, so
        /// "water" costs 1+5+4 bytes; a null id becomes an empty string, which the host's
        /// ValidateAmounts rejects.
        /// </summary>
        private static void WriteAmounts(System.IO.BinaryWriter writer, List<LiquidAmount> amounts)
        {
            if (amounts == null || amounts.Count > MaximumLiquidEntries)
                throw new System.IO.InvalidDataException("Invalid liquid-entry count.");
            writer.Write((byte)amounts.Count);
            foreach (LiquidAmount amount in amounts)
            {
                writer.Write(amount.LiquidId ?? string.Empty);
                writer.Write(amount.Amount);
            }
        }

        /// <summary>
        /// Every path ends in SendResponse, including exceptions; a repeated request ID is answered
        /// as accepted without being reapplied, and a rejected ID is not remembered, so a retry is
        /// validated again.
        /// </summary>
        private static void HandleServerMessage(object[] arguments)
        {
            object sender = arguments != null && arguments.Length > 0 ? arguments[0] : null;
            object reader = arguments != null && arguments.Length > 1 ? arguments[1] : null;
            Guid requestId = Guid.Empty;
            bool accepted = false;
            // Kept when TryApplyRequest returns false without setting a more specific reason.
            string reason = "Invalid liquid-transfer request.";

            try
            {
                if (sender == null || reader == null)
                    throw new System.IO.InvalidDataException("Missing multiplayer sender or packet.");
                LiquidTransferCommitRequest request = DeserializeRequest(ReadPayload(reader));
                requestId = request.RequestId;
                if (AppliedRequests.Contains(requestId))
                {
                    accepted = true;
                    reason = "Already applied.";
                }
                else if (TryApplyRequest(sender, request, out reason))
                {
                    accepted = true;
                    RememberRequest(requestId);
                }
            }
            catch (Exception exception)
            {
                // The exception message becomes the reason sent back to the client.
                reason = exception.Message;
                Plugin.ReportNetworkError($"Rejected multiplayer liquid-transfer request: {exception}");
            }

            SendResponse(sender, requestId, accepted, reason);
        }

        /// <summary>
        /// Parses the host's reply; an accepted reply has no further effect here, and only a
        /// rejection is logged as a warning.
        /// </summary>
        private static void HandleClientMessage(object[] arguments)
        {
            try
            {
                if (arguments == null || arguments.Length == 0 || arguments[0] == null)
                    throw new System.IO.InvalidDataException("Missing multiplayer response packet.");
                byte[] data = ReadPayload(arguments[0]);
                using (System.IO.MemoryStream stream = new System.IO.MemoryStream(data, writable: false))
                using (System.IO.BinaryReader reader = new System.IO.BinaryReader(stream, System.Text.Encoding.UTF8))
                {
                    if (reader.ReadByte() != ProtocolVersion || reader.ReadByte() != ResponseMessage)
                        throw new System.IO.InvalidDataException("Unsupported multiplayer response.");
                    byte[] requestBytes = reader.ReadBytes(16);
                    if (requestBytes.Length != 16)
                        throw new System.IO.EndOfStreamException();
                    Guid requestId = new Guid(requestBytes);
                    bool accepted = reader.ReadBoolean();
                    string reason = reader.ReadString();
                    if (!accepted)
                        Plugin.ReportNetworkWarning($"Host rejected liquid-transfer commit {requestId:N}: {reason}");
                }
            }
            catch (Exception exception)
            {
                Plugin.ReportNetworkError($"Could not read multiplayer liquid-transfer response: {exception}");
            }
        }

        /// <summary>
        /// A truncated payload makes BinaryReader throw EndOfStreamException, and leftover bytes
        /// are rejected, so the payload must match SerializeRequest's layout exactly.
        /// </summary>
        private static LiquidTransferCommitRequest DeserializeRequest(byte[] payload)
        {
            if (payload == null || payload.Length > MaximumPayloadSize)
                throw new System.IO.InvalidDataException("Invalid liquid-transfer payload size.");
            using (System.IO.MemoryStream stream = new System.IO.MemoryStream(payload, writable: false))
            using (System.IO.BinaryReader reader = new System.IO.BinaryReader(stream, System.Text.Encoding.UTF8))
            {
                if (reader.ReadByte() != ProtocolVersion || reader.ReadByte() != RequestMessage)
                    throw new System.IO.InvalidDataException("Unsupported liquid-transfer request.");
                byte[] requestBytes = reader.ReadBytes(16);
                if (requestBytes.Length != 16)
                    throw new System.IO.EndOfStreamException();

                LiquidTransferCommitRequest request = new LiquidTransferCommitRequest
                {
                    RequestId = new Guid(requestBytes),
                    DrainOnly = reader.ReadBoolean(),
                    NoLiquidLoss = reader.ReadBoolean(),
                    Receiver = ReadChange(reader)
                };
                // The source change is present only when DrainOnly is false, mirroring
                // SerializeRequest.
                if (!request.DrainOnly)
                    request.Source = ReadChange(reader);
                if (stream.Position != stream.Length)
                    throw new System.IO.InvalidDataException("Unexpected trailing liquid-transfer data.");
                return request;
            }
        }

        private static ContainerLiquidChange ReadChange(System.IO.BinaryReader reader)
        {
            return new ContainerLiquidChange
            {
                SyncId = reader.ReadUInt16(),
                Version = reader.ReadByte(),
                Expected = ReadAmounts(reader),
                Target = ReadAmounts(reader)
            };
        }

        /// <summary>
        /// The count is a single byte (0–255), and anything above 64 is rejected before the list is
        /// allocated.
        /// </summary>
        private static List<LiquidAmount> ReadAmounts(System.IO.BinaryReader reader)
        {
            int count = reader.ReadByte();
            if (count > MaximumLiquidEntries)
                throw new System.IO.InvalidDataException("Too many liquid types in transfer request.");
            List<LiquidAmount> amounts = new List<LiquidAmount>(count);
            for (int index = 0; index < count; index += 1)
                amounts.Add(new LiquidAmount(reader.ReadString(), reader.ReadSingle()));
            return amounts;
        }

        /// <summary>
        /// Calls GetBytesWithLength on the incoming NetDataReader, the counterpart of
        /// PutBytesWithLength in CreateNamedWriter.
        /// </summary>
        private static byte[] ReadPayload(object reader)
        {
            byte[] payload = readerGetBytes.Invoke(reader, null) as byte[];
            if (payload == null || payload.Length > MaximumPayloadSize)
                throw new System.IO.InvalidDataException("Invalid liquid-transfer payload.");
            return payload;
        }

        /// <summary>
        /// The structural check needs a nonzero ID and receiver id, a source present exactly when
        /// not drain-only, and distinct ids; DrainOnly=false with a null Source gives false==false
        /// and is rejected.
        /// </summary>
        private static bool TryApplyRequest(object sender, LiquidTransferCommitRequest request, out string reason)
        {
            reason = "Transfer validation failed.";
            if (request.RequestId == Guid.Empty || request.Receiver == null || request.Receiver.SyncId == 0 || request.DrainOnly == (request.Source != null)
                || (request.Source != null && request.Source.SyncId == request.Receiver.SyncId))
                return false;

            // The player body is read from the sender's body member; Unity's bool conversion
            // treats a destroyed Body as false.
            Body body = ReadMember(sender, "body") as Body;
            if (!body || !body.conscious)
            {
                reason = "The requesting player is unavailable or unconscious.";
                return false;
            }

            object receiverSync = FindServerSyncInfo(request.Receiver.SyncId);
            object sourceSync = request.Source == null ? null : FindServerSyncInfo(request.Source.SyncId);
            if (!TryResolveContainer(receiverSync, request.Receiver, out WaterContainerItem receiver))
            {
                reason = "A transfer container is missing, stale, or changed generation.";
                return false;
            }
            WaterContainerItem source = null;
            if (request.Source != null)
            {
                if (!TryResolveContainer(sourceSync, request.Source, out source))
                {
                    reason = "A transfer container is missing, stale, or changed generation.";
                    return false;
                }
                // A pour needs both containers within reach and combinable, while a drain only
                // needs the receiver within reach.
                if (!IsReachable(sourceSync, body) || !IsReachable(receiverSync, body))
                {
                    reason = "A transfer container is out of reach.";
                    return false;
                }
                Item receiverItem = receiver.GetComponent<Item>();
                Item sourceItem = source.GetComponent<Item>();
                if (!receiverItem || !sourceItem || !body.CanCombine(receiverItem, sourceItem))
                {
                    reason = "The containers can no longer be combined.";
                    return false;
                }
            }
            else if (!IsReachable(receiverSync, body))
            {
                reason = "The drain container is out of reach.";
                return false;
            }

            // Targets may contain only liquids already expected in either container: with water in
            // the receiver and oil in the source, a target holding a third liquid is rejected.
            HashSet<string> allowedLiquids = new HashSet<string>(StringComparer.Ordinal);
            foreach (LiquidAmount amount in request.Receiver.Expected)
                allowedLiquids.Add(amount.LiquidId);
            if (request.Source != null)
                foreach (LiquidAmount amount in request.Source.Expected)
                    allowedLiquids.Add(amount.LiquidId);
            if (!ValidateChange(request.Receiver, receiver, allowedLiquids, out reason)
                || (request.Source != null && !ValidateChange(request.Source, source, allowedLiquids, out reason)))
                return false;

            // The total volume may shrink but may not grow beyond tolerance: originals of 100+50
            // allow a combined target of 150.01 but reject 150.03.
            float originalVolume = Total(request.Receiver.Expected) + (request.Source == null ? 0f : Total(request.Source.Expected));
            float targetVolume = Total(request.Receiver.Target) + (request.Source == null ? 0f : Total(request.Source.Target));
            if (targetVolume > originalVolume + AmountTolerance)
            {
                reason = "The transfer result creates liquid.";
                return false;
            }

            // Snapshots are taken before writing; if either write throws, both containers are
            // rewritten from their merged snapshots and the exception goes on to
            // HandleServerMessage, which rejects the request.
            List<LiquidAmount> receiverOriginal = CaptureComposition(receiver);
            List<LiquidAmount> sourceOriginal = source == null ? null : CaptureComposition(source);
            try
            {
                ReplaceComposition(receiver, request.Receiver.Target);
                if (source != null)
                    ReplaceComposition(source, request.Source.Target);
            }
            catch
            {
                ReplaceComposition(receiver, receiverOriginal);
                if (source != null)
                    ReplaceComposition(source, sourceOriginal);
                throw;
            }

            // Publishing runs only after both containers are written, and a publish failure only
            // warns, so the request still counts as applied.
            PublishContainer(receiverSync);
            if (sourceSync != null)
                PublishContainer(sourceSync);
            reason = null;
            return true;
        }

        /// <summary>
        /// Requires a live sync entry whose id and version both equal the request's values, plus a
        /// go GameObject carrying a WaterContainerItem with a non-null stack.
        /// </summary>
        private static bool TryResolveContainer(object syncInfo, ContainerLiquidChange change, out WaterContainerItem container)
        {
            container = null;
            object destroyed = ReadMember(syncInfo, "IsDestroyed");
            if (syncInfo == null || destroyed is true || !TryGetSyncIdentity(syncInfo, out ushort syncId, out byte version)
                || syncId != change.SyncId || version != change.Version)
                return false;
            GameObject gameObject = ReadMember(syncInfo, "go") as GameObject;
            if (!gameObject)
                return false;
            container = gameObject.GetComponent<WaterContainerItem>();
            return container && container.stack != null;
        }

        /// <summary>
        /// Checks run in this order: list shape, expected versus current contents, then finite
        /// non-negative capacity; with capacity 500, a target of 500.01 passes and 500.05 fails.
        /// </summary>
        private static bool ValidateChange(ContainerLiquidChange change, WaterContainerItem container, HashSet<string> allowedLiquidIds, out string reason)
        {
            reason = "Invalid container liquid state.";
            if (!ValidateAmounts(change.Expected) || !ValidateAmounts(change.Target))
                return false;
            if (!CompositionMatches(change.Expected, CaptureComposition(container)))
            {
                reason = "The container changed while the minigame was open.";
                return false;
            }
            float targetVolume = Total(change.Target);
            if (float.IsNaN(container.Capacity) || float.IsInfinity(container.Capacity) || container.Capacity < 0f || targetVolume > container.Capacity + AmountTolerance)
            {
                reason = "The transfer result exceeds container capacity.";
                return false;
            }
            foreach (LiquidAmount amount in change.Target)
            {
                if (!allowedLiquidIds.Contains(amount.LiquidId))
                {
                    reason = "The transfer result introduces unknown source liquid '" + amount.LiquidId + "'.";
                    return false;
                }
            }
            reason = null;
            return true;
        }

        /// <summary>
        /// Each id must be non-blank, unique in the list and present in Liquids.Registry, with a
        /// finite amount of zero or more; a null registry fails every list.
        /// </summary>
        private static bool ValidateAmounts(List<LiquidAmount> amounts)
        {
            if (amounts == null || amounts.Count > MaximumLiquidEntries || Liquids.Registry == null)
                return false;
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (LiquidAmount amount in amounts)
            {
                if (string.IsNullOrWhiteSpace(amount.LiquidId) || !seen.Add(amount.LiquidId)
                    || !Liquids.Registry.ContainsKey(amount.LiquidId) || float.IsNaN(amount.Amount) || float.IsInfinity(amount.Amount) || amount.Amount < 0f)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Requires equal counts and every expected amount within tolerance; because
        /// CaptureComposition drops empty liquids, an expected entry of water=0 never matches.
        /// </summary>
        private static bool CompositionMatches(List<LiquidAmount> expected, List<LiquidAmount> actual)
        {
            if (expected.Count != actual.Count)
                return false;
            Dictionary<string, float> actualByLiquid = new Dictionary<string, float>(StringComparer.Ordinal);
            foreach (LiquidAmount amount in actual)
                actualByLiquid[amount.LiquidId] = amount.Amount;
            foreach (LiquidAmount amount in expected)
            {
                if (!actualByLiquid.TryGetValue(amount.LiquidId, out float currentAmount) || Mathf.Abs(currentAmount - amount.Amount) > AmountTolerance)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Plain summation; ValidateAmounts has already required finite, non-negative entries.
        /// </summary>
        private static float Total(List<LiquidAmount> amounts)
        {
            float total = 0f;
            foreach (LiquidAmount amount in amounts)
                total += amount.Amount;
            return total;
        }

        /// <summary>
        /// Clears the stack and adds one stack per positive amount, so zero entries disappear;
        /// UpdateCondition runs after the new contents are in place.
        /// </summary>
        private static void ReplaceComposition(WaterContainerItem container, List<LiquidAmount> amounts)
        {
            container.stack.Clear();
            foreach (LiquidAmount amount in amounts)
                if (amount.Amount > 0f)
                    container.stack.Add(new LiquidStack(amount.LiquidId, amount.Amount));
            container.UpdateCondition();
        }

        private static bool IsReachable(object syncInfo, Body body)
        {
            // Calls the mod's reach check with a range of 20 and false as the last argument;
            // without a bound check the result is always false.
            return itemReachCheck != null && (bool)itemReachCheck.Invoke(null, new object[] { syncInfo, body, 20f, false });
        }

        /// <summary>
        /// Calls WriteObjectIntoPacket on the sync entry to push the new contents at once; a
        /// missing method or a throw only produces a warning.
        /// </summary>
        private static void PublishContainer(object syncInfo)
        {
            try
            {
                MethodInfo write = syncInfo.GetType().GetMethod("WriteObjectIntoPacket", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (write == null)
                {
                    Plugin.ReportNetworkWarning($"Could not publish liquid-transfer item sync: " +
                        $"{syncInfo.GetType().FullName} has no WriteObjectIntoPacket method.");
                    return;
                }
                write.Invoke(syncInfo, null);
            }
            catch (Exception exception)
            {
                Plugin.ReportNetworkWarning($"Liquid transfer was applied but immediate item sync failed; normal sync will retry: {exception}");
            }
        }

        /// <summary>
        /// Layout: version, response byte, GUID, accepted flag, reason (null written as empty);
        /// nothing is sent for a null sender or an empty ID, so an unparseable request gets no
        /// reply.
        /// </summary>
        private static void SendResponse(object sender, Guid requestId, bool accepted, string reason)
        {
            if (sender == null || requestId == Guid.Empty)
                return;
            try
            {
                byte[] payload;
                using (System.IO.MemoryStream stream = new System.IO.MemoryStream())
                using (System.IO.BinaryWriter writer = new System.IO.BinaryWriter(stream, System.Text.Encoding.UTF8, leaveOpen: true))
                {
                    writer.Write(ProtocolVersion);
                    writer.Write(ResponseMessage);
                    writer.Write(requestId.ToByteArray());
                    writer.Write(accepted);
                    writer.Write(reason ?? string.Empty);
                    writer.Flush();
                    payload = stream.ToArray();
                }
                object namedWriter = CreateNamedWriter(payload);
                // The sender is passed as the target, matching the ScavPlayer parameter required
                // by FindSendMethod.
                serverSendTo.Invoke(null, new[] { reliableOrdered, namedWriter, sender });
            }
            catch (Exception exception)
            {
                Plugin.ReportNetworkError($"Could not acknowledge multiplayer liquid transfer: {exception}");
            }
        }

        /// <summary>
        /// Wraps the payload as length-prefixed bytes inside a writer named for the channel, which
        /// the receiving side unwraps through GetBytesWithLength.
        /// </summary>
        private static object CreateNamedWriter(byte[] payload)
        {
            object writer = createNamedWriter.Invoke(null, new object[] { ChannelName });
            writerPutBytes.Invoke(writer, new object[] { payload });
            return writer;
        }

        /// <summary>
        /// Keeps the 256 most recent IDs in both the set and the list; adding a 257th removes the
        /// oldest from both.
        /// </summary>
        private static void RememberRequest(Guid requestId)
        {
            AppliedRequests.Add(requestId);
            AppliedRequestOrder.Add(requestId);
            while (AppliedRequestOrder.Count > 256)
            {
                AppliedRequests.Remove(AppliedRequestOrder[0]);
                AppliedRequestOrder.RemoveAt(0);
            }
        }
    }
}
