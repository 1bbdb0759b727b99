// Stand-in for the game's Mafi assemblies: only what the mod, its tests and its example call.
using System;
using Mafi.Core.Ports;

namespace Mafi.Core.Ports.Io;

public sealed class IoPortToken {
}

public static class IoPort {
    public static readonly Quantity MAX_TRANSFER_PER_TICK = new Quantity(10);
}

/// <summary>A port connected to an entity, which it hands products to.</summary>
public sealed class IoPortData {
    private readonly IEntityWithPorts m_connectedEntity;
    private readonly IoPortToken m_token = new IoPortToken();

    public IoPortData(IEntityWithPorts connectedEntity) {
        m_connectedEntity = connectedEntity;
    }

    /// <summary>Hands at most MAX_TRANSFER_PER_TICK to the connected entity and returns what was not taken.</summary>
    public Quantity SendAsMuchAs(ProductQuantity productQuantity) {
        // Copied to a local so that the field is loaded by value (ldsfld), as the mod's transpiler expects.
        Quantity maxTransfer = IoPort.MAX_TRANSFER_PER_TICK;
        int toSend = Math.Min(productQuantity.Quantity.Value, maxTransfer.Value);
        Quantity notTaken = m_connectedEntity.ReceiveAsMuchAsFromPort(new ProductQuantity(productQuantity.Product, new Quantity(toSend)), m_token);
        return new Quantity(productQuantity.Quantity.Value - toSend + notTaken.Value);
    }
}
