// Stand-in for the game's Mafi assemblies: only what the mod, its tests and its example call.
using Mafi.Core.Ports;
using Mafi.Core.Ports.Io;

namespace Mafi.Core.Factory.Transports;

public sealed class TransportProto {
    public readonly string Id;
    public readonly Quantity MaxQuantityPerTransportedProduct;
    public readonly int ProductSpacingWaypoints;
    public readonly PartialQuantity ThroughputPerTick;
    public readonly Quantity ThroughputPer60;

    public TransportProto(string id, Quantity maxQuantityPerTransportedProduct, int productSpacingWaypoints) {
        Id = id;
        MaxQuantityPerTransportedProduct = maxQuantityPerTransportedProduct;
        ProductSpacingWaypoints = productSpacingWaypoints;
        ThroughputPerTick = maxQuantityPerTransportedProduct.AsPartial / productSpacingWaypoints;
        ThroughputPer60 = maxQuantityPerTransportedProduct * 60 / productSpacingWaypoints;
    }
}

/// <summary>A built transport: it takes all that a port hands it.</summary>
public sealed class Transport : IEntityWithPorts {
    Quantity IEntityWithPorts.ReceiveAsMuchAsFromPort(ProductQuantity productQuantity, IoPortToken sourcePort) {
        return new Quantity(0);
    }
}
