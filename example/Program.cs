// Does the game's part: loads the mod from FreeTier2Stackers/ onto the stock prototypes, prints
// what a player would see changed, and runs the powered conveyor loader before and after unload.
using System;
using System.Linq;
using FreeT2Stacker;
using Mafi;
using Mafi.Base;
using Mafi.Base.Prototypes.Machines.PowerGenerators;
using Mafi.Core.Buildings.VehicleDepots;
using Mafi.Core.Entities;
using Mafi.Core.Mods;
using Mafi.Core.PathFinding.Goals;
using Mafi.Core.Prototypes;
using Mafi.Core.Research;
using Mafi.Core.Vehicles.Excavators;
using Mafi.Core.Vehicles.Jobs;
using Mafi.Core.Vehicles.TreeHarvesters;
using Mafi.Core.Vehicles.TreePlanters;
using Mafi.Core.Vehicles.Trucks;

// Two databases are built from the same stock list. stock never reaches the mod and serves only as
// the before side of each printed comparison, while db takes every change.
ProtosDb stock = StockPrototypes.Create();
ProtosDb db = StockPrototypes.Create();
// Register keys an instance by its static type, so any Resolve<NavigateToJob.Factory>() on this
// resolver returns this very instance, whose Enqueued list RunExcavators reads.
NavigateToJob.Factory jobs = new NavigateToJob.Factory();
DependencyResolver resolver = new DependencyResolver();
resolver.Register(jobs);
resolver.Register(new TilePositionAndDirectionVehicleGoal.Factory());
FreeT2StackerMod mod = new FreeT2StackerMod(new ModManifest("FreeTier2Stackers"));
mod.EarlyInit(resolver);
mod.RegisterPrototypes(new ProtoRegistrator(db));

Console.WriteLine("\nPrototypes (stock, then with the mod):");
foreach (EntityProto proto in db.All<EntityProto>())
{
    // Ids are compared by string Value. A prototype the mod added has no stock match, so
    // FirstOrDefault gives null and the line prints new.
    EntityProto stockProto = stock.All<EntityProto>().FirstOrDefault(p => p.Id.Value == proto.Id.Value);
    Console.WriteLine($"  {proto.Id}: {(stockProto == null ? "new" : Describe(stockProto))}\n      -> {Describe(proto)}");
}
// StockPrototypes.Create registers no research node, so every node listed here came from
// RegisterPrototypes.
foreach (ResearchNodeProto node in db.All<ResearchNodeProto>())
{
    Console.WriteLine($"\nResearch node {node.Id} \"{node.Title}\": {node.Description}\n  unlocks {string.Join(", ", node.Unlocks)}");
}

Console.WriteLine("\nExcavators with a full bucket at tile (12, 7), facing MinusY:");
RunExcavators();
// jobs.Enqueued is not cleared between the two runs.
mod.Dispose();
Console.WriteLine("After the mod is unloaded:");
RunExcavators();

void RunExcavators()
{
    foreach (ExcavatorProto proto in db.All<ExcavatorProto>())
    {
        Excavator excavator = new Excavator(proto);
        excavator.WaitForTruck(new Tile2i(12, 7), Direction90.MinusY);
        // The goal is read only when the excavator is not waiting. WaitForTruck sets
        // IsWaitingForTruck only when its own body runs, and the prefix skips that body right
        // after enqueueing this excavator's job, so the last job is its own.
        TilePositionAndDirectionVehicleGoal goal = jobs.Enqueued.LastOrDefault()?.Goal;
        Console.WriteLine($"  {proto.Id}: " + (excavator.IsWaitingForTruck ? "waits for a truck" : $"drives to tile ({goal.Tile.X}, {goal.Tile.Y}) facing {goal.Direction}"));
    }
}

static string Describe(EntityProto proto)
{
    string costs = $"construction {proto.Costs.BaseConstructionCost.Amount}, workers {proto.Costs.Workers}, maintenance {proto.Costs.Maintenance.PerMonth}, ";
    // Stacker, stacker tower and ore sorting plant each declare their own ElectricityConsumed with
    // no shared base type, so the last arm reads it by reflection. A type without it, such as the
    // tower rail, prints none.
    return costs + proto switch
    {
        TruckProto truck => "capacity " + truck.CapacityBase,
        TreePlanterProto planter => "capacity " + planter.Capacity,
        TreeHarvesterProto harvester => "timings in ticks " + string.Join(" ", typeof(TreeHarvesterProto.Timings).GetFields().Select(f => ((Duration)f.GetValue(harvester.HarvestTimings)).Ticks)),
        ExcavatorProto excavator => "mined thickness " + string.Join(" ", excavator.MinedThickness.ToArray().Select(t => t.Value)),
        ElectricityGeneratorFromProductProto generator => "outputs " + string.Join(", ", generator.AllUserVisibleOutputs.ToArray().Select(o => o.Product + " " + o.Quantity)),
        VehicleDepotProto depot => "offers " + string.Join(", ", depot.BuildableEntities.Select(v => v.Id)),
        _ => "electricity " + (((Electricity?)proto.GetType().GetProperty("ElectricityConsumed")?.GetValue(proto))?.Quantity.ToString() ?? "none"),
    };
}
