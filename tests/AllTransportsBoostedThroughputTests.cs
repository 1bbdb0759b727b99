/*
 * Exercises the mod through the Mafi stubs. Each test builds transport protos and lets the mod
 * register them under a chosen multiplier, then reads back the changed spacing and throughputs or
 * how much one port send moves. The port cap is patched once and kept in static state, so the
 * latest Register call decides what a later send moves.
 */
using HarmonyLib;
using Mafi;
using Mafi.Core;
using Mafi.Core.Factory.Transports;
using Mafi.Core.Mods;
using Mafi.Core.Ports.Io;
using Xunit;

namespace AllTransportsBoostedThroughput.Tests;

/// <summary>
/// One class, since the mod's patch state is static and xunit runs the tests of a class one at a
/// time.
/// </summary>
public sealed class AllTransportsBoostedThroughputTests {
    /// <summary>Does the game's part: constructs the mod, sets its config and registers the protos.</summary>
    private static void Register(int? multiplier, params TransportProto[] transports) {
        var mod = new global::AllTransportsBoostedThroughput.AllTransportsBoostedThroughput(new ModManifest());
        if (multiplier.HasValue) {
            mod.JsonConfig.SetValue("transport_throughput_multiplier", multiplier.Value);
        }

        var registrator = new ProtoRegistrator();
        foreach (TransportProto transport in transports) {
            registrator.PrototypesDb.Add(transport);
        }

        mod.RegisterPrototypes(registrator);
    }

    private static int MovedInOneCall() {
        var port = new IoPortData(new Transport());
        Quantity offered = new Quantity(1000);
        // The stub Transport refuses nothing, so offered minus the returned amount is exactly the
        // capped amount; 1000 stays above every cap reached here.
        return offered.Value - port.SendAsMuchAs(new ProductQuantity("iron", offered)).Value;
    }

    [Fact]
    public void DividesSpacingFlooredAtOneAndRecomputesBothThroughputs() {
        var belt = new TransportProto("belt", new Quantity(4), 10);
        var pipe = new TransportProto("pipe", new Quantity(4), 2);

        Register(3, belt, pipe);

        // 10 / 3 gives 3 by integer division, so the rates become 4 / 3 per tick and 4 * 60 / 3 =
        // 80 per 60, while the per-product quantity stays 4.
        Assert.Equal(3, belt.ProductSpacingWaypoints);
        Assert.Equal(new PartialQuantity(4.0 / 3), belt.ThroughputPerTick);
        Assert.Equal(80, belt.ThroughputPer60.Value);
        Assert.Equal(4, belt.MaxQuantityPerTransportedProduct.Value);
        // 2 / 3 would give 0, so spacing is floored at 1, which yields 4 per tick and 240 per 60.
        Assert.Equal(1, pipe.ProductSpacingWaypoints);
        Assert.Equal(new PartialQuantity(4), pipe.ThroughputPerTick);
        Assert.Equal(240, pipe.ThroughputPer60.Value);
    }

    [Theory]
    [InlineData(null)]
    [InlineData(0)]
    public void MissingOrBelowOneMultiplierFallsBackToThree(int? multiplier) {
        var belt = new TransportProto("belt", new Quantity(4), 9);

        Register(multiplier, belt);

        Assert.Equal(3, belt.ProductSpacingWaypoints);
        // With the fallback multiplier of 3, the cap of 10 becomes 30 per call.
        Assert.Equal(3 * IoPort.MAX_TRANSFER_PER_TICK.Value, MovedInOneCall());
    }

    [Fact]
    public void PortMovesTheCapTimesTheMultiplierAndALaterRegistrationChangesItWithoutPatchingAgain() {
        Register(5);
        Assert.Equal(5 * IoPort.MAX_TRANSFER_PER_TICK.Value, MovedInOneCall());

        // Registering again resets the cap, and the single transpiler shows that no second patch
        // was added.
        Register(2);
        Assert.Equal(2 * IoPort.MAX_TRANSFER_PER_TICK.Value, MovedInOneCall());
        Patches patches = Harmony.GetPatchInfo(AccessTools.Method(typeof(IoPortData), nameof(IoPortData.SendAsMuchAs)));
        Assert.Single(patches.Transpilers);
    }
}
