/*
 * Raises item throughput for every transport type by a multiplier read from the mod's JSON config,
 * which defaults to 3 and falls back to 3 when the value is below 1. During prototype registration
 * it first installs, once per process, a Harmony transpiler on IoPortData.SendAsMuchAs. The
 * transpiler turns each read of IoPort.MAX_TRANSFER_PER_TICK into a call that returns the captured
 * vanilla value times the current multiplier. It then shrinks each TransportProto's
 * ProductSpacingWaypoints by the multiplier and recomputes both throughput fields from the
 * unchanged per-product quantity. The static multiplier is overwritten on every registration, so
 * the patched call always uses the latest value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Mafi;
using Mafi.Collections;
using Mafi.Core;
using Mafi.Core.Factory.Transports;
using Mafi.Core.Mods;
using Mafi.Core.Ports.Io;

namespace AllTransportsBoostedThroughput;

public sealed class AllTransportsBoostedThroughput : DataOnlyMod {
    private const string TransportThroughputMultiplierKey = "transport_throughput_multiplier";
    private const int DefaultTransportThroughputMultiplier = 3;

    /// <summary>
    /// Each reflection lookup below throws if it finds nothing, and it runs while the type
    /// initializes, so a missing member stops the mod before any patch or prototype change.
    /// </summary>
    private static readonly FieldInfo MaxTransferPerTickField =
        typeof(IoPort).GetField("MAX_TRANSFER_PER_TICK", BindingFlags.Public | BindingFlags.Static) ??
        throw new InvalidOperationException("Failed to find IoPort.MAX_TRANSFER_PER_TICK field.");

    private static readonly FieldInfo ThroughputPerTickField =
        typeof(TransportProto).GetField(nameof(TransportProto.ThroughputPerTick), BindingFlags.Public | BindingFlags.Instance) ??
        throw new InvalidOperationException("Failed to find TransportProto.ThroughputPerTick field.");

    private static readonly FieldInfo ThroughputPer60Field =
        typeof(TransportProto).GetField(nameof(TransportProto.ThroughputPer60), BindingFlags.Public | BindingFlags.Instance) ??
        throw new InvalidOperationException("Failed to find TransportProto.ThroughputPer60 field.");

    private static readonly MethodInfo IoPortSendAsMuchAsTargetMethod =
        AccessTools.Method(typeof(IoPortData), nameof(IoPortData.SendAsMuchAs), new[] { typeof(ProductQuantity) }) ??
        throw new InvalidOperationException("Failed to find IoPortData.SendAsMuchAs(ProductQuantity) method.");

    private static readonly MethodInfo ReceiveAsMuchAsFromPortTargetMethod =
        AccessTools.Method(typeof(Transport), "Mafi.Core.Ports.IEntityWithPorts.ReceiveAsMuchAsFromPort", new[] { typeof(ProductQuantity), typeof(IoPortToken) }) ??
        throw new InvalidOperationException("Failed to find Transport.ReceiveAsMuchAsFromPort method.");

    private static readonly MethodInfo IoPortSendAsMuchAsTranspilerMethod =
        typeof(AllTransportsBoostedThroughput).GetMethod(nameof(IoPortDataSendAsMuchAsTranspiler), BindingFlags.NonPublic | BindingFlags.Static) ??
        throw new InvalidOperationException("Failed to find IoPortDataSendAsMuchAsTranspiler method.");

    private static readonly MethodInfo GetPatchedMaxTransferPerTickMethod =
        typeof(AllTransportsBoostedThroughput).GetMethod(nameof(GetPatchedMaxTransferPerTick), BindingFlags.NonPublic | BindingFlags.Static) ??
        throw new InvalidOperationException("Failed to find GetPatchedMaxTransferPerTick method.");

    // Optional because not every Mafi version has this exact field.
    private static readonly FieldInfo? ProductSpacingWaypointsField =
        typeof(TransportProto).GetField("ProductSpacingWaypoints", BindingFlags.Public | BindingFlags.Instance);

    /// <summary>
    /// Captured during type initialization. Later calls to GetPatchedMaxTransferPerTick scale this
    /// value, not the field read through the patched method.
    /// </summary>
    private static readonly Quantity VanillaIoPortMaxTransferPerTick = IoPort.MAX_TRANSFER_PER_TICK;

    /// <summary>
    /// Shared state between EnsureRuntimePatches, the transpiler and the patched call. The flag
    /// keeps a second registration from transpiling SendAsMuchAs again.
    /// </summary>
    private static bool s_runtimePatchesApplied;
    private static int s_sendAsMuchAsReplacementCount;
    private static int s_runtimeMultiplier = DefaultTransportThroughputMultiplier;

    public AllTransportsBoostedThroughput(ModManifest manifest) : base(manifest) {
        Log.Info("All Transports Boosted Throughput: constructed");
    }

    public override void RegisterPrototypes(ProtoRegistrator registrator) {
        Log.Info("All Transports Boosted Throughput: registering prototypes");

        int multiplier = GetTransportThroughputMultiplier();
        Log.Info($"All Transports Boosted Throughput: Using {TransportThroughputMultiplierKey} = {multiplier}");
        EnsureRuntimePatches(multiplier);

        // BoostAllTransportThroughputs is a lazy iterator, so ToList is what actually runs the
        // loop and changes the prototypes. It also gives the count to log.
        IReadOnlyList<string> changed = BoostAllTransportThroughputs(registrator, multiplier).ToList();

        Log.Info($"All Transports Boosted Throughput: updated {changed.Count} transport protos");
        if (changed.Count > 0) {
            Log.Info("All Transports Boosted Throughput: " + string.Join(", ", changed));
        }
    }

    public override void MigrateJsonConfig(VersionSlim savedVersion, Dict<string, object> savedValues) {
        // No migration needed for this mod.
    }

    private int GetTransportThroughputMultiplier() {
        // Expected default if missing.
        int value = JsonConfig.GetInt(TransportThroughputMultiplierKey, DefaultTransportThroughputMultiplier);

        if (value < 1) {
            Log.Warning($"All Transports Boosted Throughput: Invalid {TransportThroughputMultiplierKey}={value}, using default {DefaultTransportThroughputMultiplier}");
            return DefaultTransportThroughputMultiplier;
        }

        return value;
    }

    /// <summary>
    /// The multiplier is stored before the patch check, so a repeated call still changes what the
    /// patched call returns even though the patch itself is skipped.
    /// </summary>
    private static void EnsureRuntimePatches(int multiplier) {
        s_runtimeMultiplier = multiplier;

        if (!s_runtimePatchesApplied) {
            Log.Info("All Transports Boosted Throughput: Applying runtime patches");

            // Harmony runs the transpiler synchronously inside Patch, so the counter is final by
            // the time it is checked right after. Zero replacements only logs an error and does
            // not throw.
            s_sendAsMuchAsReplacementCount = 0;

            var harmony = new Harmony("AllTransportsBoostedThroughput.runtime");

            harmony.Patch(
                original: IoPortSendAsMuchAsTargetMethod,
                transpiler: new HarmonyMethod(IoPortSendAsMuchAsTranspilerMethod));
            Log.Info("All Transports Boosted Throughput: Patched IoPortData::SendAsMuchAs");

            // Check replacements.
            Log.Info($"All Transports Boosted Throughput: IoPortData.SendAsMuchAs replacements: {s_sendAsMuchAsReplacementCount}");
            if (s_sendAsMuchAsReplacementCount < 1) {
                Log.Error($"All Transports Boosted Throughput: IoPortData::SendAsMuchAs transpiler expected at least 1 replacement but got {s_sendAsMuchAsReplacementCount}");
            }

            s_runtimePatchesApplied = true;
        }
        else {
            Log.Info("All Transports Boosted Throughput: Runtime patches already applied");
        }

        Log.Info($"All Transports Boosted Throughput: IoPort.MAX_TRANSFER_PER_TICK {VanillaIoPortMaxTransferPerTick} -> {GetPatchedMaxTransferPerTick()}");
    }

    /// <summary>
    /// Stands in for the static field load in SendAsMuchAs. With a vanilla value of 2 and a
    /// multiplier of 3, it returns 6.
    /// </summary>
    private static Quantity GetPatchedMaxTransferPerTick() {
        return VanillaIoPortMaxTransferPerTick * s_runtimeMultiplier;
    }

    /// <summary>
    /// For each transport, a unchanged line is yielded when spacing can't be read as an int, and
    /// the throughput fields are then left as they were.
    /// </summary>
    private static IEnumerable<string> BoostAllTransportThroughputs(ProtoRegistrator registrator, int multiplier) {
        foreach (TransportProto transport in registrator.PrototypesDb.All<TransportProto>()) {
            Quantity oldThroughputPer60 = transport.ThroughputPer60;
            Quantity oldMaxQuantity = transport.MaxQuantityPerTransportedProduct;

            // Reduce the number of ProductAtWaypoint objects being processed.
            // Keep MaxQuantityPerTransportedProduct constant so hopper lane capacity stays the same.
            // Proportionally increase ThroughputPerTick and ThroughputPer60 to reflect the reduced spacing.
            if (!TryBoostProductSpacingWaypoints(transport, multiplier, out int oldSpacing, out int effectiveInterval)) {
                yield return $"{transport.Id} => unchanged, ProductSpacingWaypoints unavailable";
                continue;
            }

            // Change effective throughput to still move all quantity through per wp at regular rate.
            PartialQuantity effectiveThroughputPerTick = oldMaxQuantity.AsPartial / effectiveInterval;
            Quantity effectiveThroughputPer60 = oldMaxQuantity * 60 / effectiveInterval;
            // Set through reflection so the values are written onto the existing prototype object.
            ThroughputPerTickField.SetValue(transport, effectiveThroughputPerTick);
            ThroughputPer60Field.SetValue(transport, effectiveThroughputPer60);

            yield return $"{transport.Id} => throughputPer60 {oldThroughputPer60} -> {effectiveThroughputPer60}, ProductSpacingWaypoints {oldSpacing} -> {effectiveInterval}, MaxQuantityPerTransportedProduct stays {oldMaxQuantity}";
        }
    }

    /// <summary>
    /// The out values default to 1 and are left that way whenever the method returns false.
    /// </summary>
    private static bool TryBoostProductSpacingWaypoints(TransportProto transport, int multiplier, out int oldSpacing, out int newSpacing) {
        oldSpacing = 1;
        newSpacing = 1;

        if (ProductSpacingWaypointsField == null) {
            return false;
        }

        object? spacingObj = ProductSpacingWaypointsField.GetValue(transport);
        if (spacingObj is not int) {
            return false;
        }

        oldSpacing = (int)spacingObj;

        // Integer division rounds down, and Max keeps the spacing at least 1. For example, spacing
        // 2 with multiplier 3 gives 0, which becomes 1, and multiplier 1 leaves the spacing
        // unchanged.
        newSpacing = Math.Max(1, oldSpacing / multiplier);

        ProductSpacingWaypointsField.SetValue(transport, newSpacing);
        return true;
    }

    /// <summary>
    /// A match needs both the Ldsfld opcode and the exact FieldInfo, so loads of other static
    /// fields pass through untouched.
    /// </summary>
    private static IEnumerable<CodeInstruction> IoPortDataSendAsMuchAsTranspiler(IEnumerable<CodeInstruction> instructions) {
        foreach (var instruction in instructions) {
            if (instruction.opcode == OpCodes.Ldsfld &&
                instruction.operand is FieldInfo field &&
                field == MaxTransferPerTickField) {

                s_sendAsMuchAsReplacementCount++;

                // The call pushes a Quantity just as the field load did, so the evaluation stack
                // stays the same shape.
                var replacement = new CodeInstruction(OpCodes.Call, GetPatchedMaxTransferPerTickMethod);
                // Copying labels and exception blocks keeps branch targets and try regions
                // attached to the replacement instead of pointing at the dropped instruction.
                replacement.labels.AddRange(instruction.labels);
                replacement.blocks.AddRange(instruction.blocks);

                yield return replacement;
            }
            else {
                yield return instruction;
            }
        }
    }
}
