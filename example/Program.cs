// Does the game's part for the mod through the stand-in stubs/Mafi: run with an optional
// transport_throughput_multiplier, for example `mono example/bin/Debug/net48/Example.exe 5`.
using System;
using Mafi;
using Mafi.Core;
using Mafi.Core.Factory.Transports;
using Mafi.Core.Mods;
using Mafi.Core.Ports.Io;

namespace Example;

public static class Program {
    public static void Main(string[] args) {
        var mod = new AllTransportsBoostedThroughput.AllTransportsBoostedThroughput(new ModManifest());
        if (args.Length > 0) {
            // int.Parse throws on text that is not a whole number. With no argument the key stays
            // unset, and the tests show that this falls back to a multiplier of three.
            mod.JsonConfig.SetValue("transport_throughput_multiplier", int.Parse(args[0]));
        }

        var registrator = new ProtoRegistrator();
        registrator.PrototypesDb.Add(new TransportProto("FlatConveyor", new Quantity(4), 10));
        registrator.PrototypesDb.Add(new TransportProto("Pipe", new Quantity(6), 4));
        // This must run before the send below, since registration is what sets the multiplied port
        // cap.
        mod.RegisterPrototypes(registrator);

        // The stub Transport takes everything, so the returned quantity is just what the per-call
        // cap held back.
        var port = new IoPortData(new Transport());
        var offered = new Quantity(1000);
        Quantity notTaken = port.SendAsMuchAs(new ProductQuantity("IronOre", offered));
        Console.WriteLine($"Sent {offered} in one call, moved {offered.Value - notTaken.Value} (the game's cap is {IoPort.MAX_TRANSFER_PER_TICK})");
    }
}
