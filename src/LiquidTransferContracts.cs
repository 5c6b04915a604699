/*
 * Data carriers for committing a liquid transfer. LiquidAmount pairs a liquid id with a quantity,
 * and ContainerLiquidChange identifies a container by sync id and version along with its expected
 * and target contents. The request bundles an id, two flags, and the receiver and source changes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RealisticLiquidTransfer
{
    internal readonly struct LiquidAmount
    {
        internal LiquidAmount(string liquidId, float amount)
        {
            LiquidId = liquidId;
            Amount = amount;
        }

        internal string LiquidId { get; }
        internal float Amount { get; }
    }

    internal sealed class ContainerLiquidChange
    {
        internal ushort SyncId;
        internal byte Version;
        internal List<LiquidAmount> Expected;
        internal List<LiquidAmount> Target;
    }

    internal sealed class LiquidTransferCommitRequest
    {
        internal Guid RequestId;
        internal bool DrainOnly;
        internal bool NoLiquidLoss;
        internal ContainerLiquidChange Receiver;
        internal ContainerLiquidChange Source;
    }
}
