// Stand-in for the game's Mafi assemblies: only what the mod, its tests and its example call.
using Mafi.Core.Ports.Io;

namespace Mafi.Core.Ports;

public interface IEntityWithPorts {
    /// <summary>Takes what it can of the product and returns what it did not take.</summary>
    Quantity ReceiveAsMuchAsFromPort(ProductQuantity productQuantity, IoPortToken sourcePort);
}
