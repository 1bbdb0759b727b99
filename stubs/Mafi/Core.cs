// Stand-in for the game's Mafi assemblies: only what the mod, its tests and its example call.
namespace Mafi.Core;

/// <summary>A quantity of one product, named by its id.</summary>
public readonly struct ProductQuantity {
    public readonly string Product;
    public readonly Quantity Quantity;

    public ProductQuantity(string product, Quantity quantity) {
        Product = product;
        Quantity = quantity;
    }
}
