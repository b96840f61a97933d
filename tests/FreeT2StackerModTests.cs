/*
 * Checks the mod's effects against an untouched copy of the stock prototypes. Each test loads the
 * mod into its own database, reads the result and compares it with m_stock. Load writes the given
 * config to modconfigs.json in a fresh temp folder, registers m_jobs and a goal factory, and then
 * calls EarlyInit before RegisterPrototypes. xUnit builds a new class instance for every test, so
 * m_stock, m_db and m_jobs never carry over from one test to the next.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mafi;
using Mafi.Base;
using Mafi.Base.Prototypes.Machines.PowerGenerators;
using Mafi.Core.Buildings.OreSorting;
using Mafi.Core.Buildings.VehicleDepots;
using Mafi.Core.Entities;
using Mafi.Core.Factory.Recipes;
using Mafi.Core.Factory.Transports;
using Mafi.Core.Mods;
using Mafi.Core.PathFinding.Goals;
using Mafi.Core.Prototypes;
using Mafi.Core.Research;
using Mafi.Core.Vehicles.Excavators;
using Mafi.Core.Vehicles.Jobs;
using Mafi.Core.Vehicles.TreeHarvesters;
using Mafi.Core.Vehicles.TreePlanters;
using Mafi.Core.Vehicles.Trucks;
using Xunit;

// Harmony patches and the runtime's state are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FreeT2Stacker.Tests
{
    public sealed class FreeT2StackerModTests
    {
        private readonly ProtosDb m_stock = StockPrototypes.Create();
        private readonly ProtosDb m_db = StockPrototypes.Create();
        private readonly NavigateToJob.Factory m_jobs = new NavigateToJob.Factory();

        // Loads the mod as the game does, from a new mod folder holding the given config.
        private FreeT2StackerMod Load(string config = "{}")
        {
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            // The config is written before the mod is constructed, because its JsonConfig points
            // at modconfigs.json in the manifest's folder.
            File.WriteAllText(Path.Combine(folder, "modconfigs.json"), config);
            FreeT2StackerMod mod = new FreeT2StackerMod(new ModManifest(folder));
            DependencyResolver resolver = new DependencyResolver();
            resolver.Register(m_jobs);
            resolver.Register(new TilePositionAndDirectionVehicleGoal.Factory());
            mod.EarlyInit(resolver);
            mod.RegisterPrototypes(new ProtoRegistrator(m_db));
            return mod;
        }

        private T Get<T>(string id) where T : Proto
        {
            return m_db.GetOrThrow<T>(new Proto.ID(id));
        }

        /// <summary>
        /// For each stock prototype of type T, this finds the one with the same id in m_db. Every
        /// value there must equal the stock value passed through scale. For example, a stock truck
        /// capacity of 30 with c =&gt; c * 2 must read 60.
        /// </summary>
        private void AssertScaled<T>(Func<T, int[]> values, Func<int, int> scale) where T : Proto
        {
            foreach (T stock in m_stock.All<T>())
            {
                Assert.Equal(values(stock).Select(scale), values(m_db.GetOrThrow<T>(stock.Id)));
            }
        }

        private static int[] Ticks(TreeHarvesterProto harvester)
        {
            // Every public field of Timings is read by reflection, so the ten durations are
            // compared as one array, in the same field order on both sides.
            return typeof(TreeHarvesterProto.Timings).GetFields().Select(f => ((Duration)f.GetValue(harvester.HarvestTimings)).Ticks).ToArray();
        }

        private static string Names(IEnumerable<Proto.ID> ids)
        {
            // Strips the mod's id prefix, so expected lists can use short names such as MZ3000.
            return string.Join(" ", ids).Replace("FreeT2Stacker_", "");
        }

        [Fact]
        public void ConfigMultipliesCapacitiesAndDividesEachHarvesterTiming()
        {
            Load("{\"truck_capacity_multiplier\": 2, \"tree_planter_capacity_multiplier\": 4, \"tree_harvester_speed_multiplier\": 3}").Dispose();

            AssertScaled<TruckProto>(t => new[] { t.CapacityBase }, c => c * 2);
            AssertScaled<TreePlanterProto>(p => new[] { p.Capacity }, c => c * 4);
            // t / 3 is integer division, so a stock 25-tick timing becomes 8 and the 3-tick one
            // becomes 1.
            AssertScaled<TreeHarvesterProto>(Ticks, t => t / 3);
        }

        [Fact]
        public void ConfigBelowOneIsRaisedToOneAndNoNumberFallsBackToItsDefault()
        {
            // 0 and -2 are below one. "fast" is a string, for which JsonConfig.GetInt throws
            // FormatException, yet the test expects the harvester's default of 5.
            Load("{\"truck_capacity_multiplier\": 0, \"tree_planter_capacity_multiplier\": -2, \"tree_harvester_speed_multiplier\": \"fast\"}").Dispose();

            AssertScaled<TruckProto>(t => new[] { t.CapacityBase }, c => c);
            AssertScaled<TreePlanterProto>(p => new[] { p.Capacity }, c => c);
            // At the default 5x, the stock 3-tick timing would become 0 and stays at 1 tick.
            AssertScaled<TreeHarvesterProto>(Ticks, t => Math.Max(1, t / 5));
        }

        [Fact]
        public void StackersAndOreSortingPlantsCostNothingToBuildOrRun()
        {
            Load().Dispose();

            // Construction cost, workers and maintenance must all be zero, while priority keeps
            // its stock value.
            foreach (EntityProto proto in m_db.All<EntityProto>().Where(p => p is StackerProto || p is StackerTowerProto || p is StackerTowerRailProto || p is OreSortingPlantProto))
            {
                // The stock priority is 5.
                Assert.Equal((0, 5, 0, 0), (proto.Costs.BaseConstructionCost.Amount, proto.Costs.DefaultPriority, proto.Costs.Workers, proto.Costs.Maintenance.PerMonth));
            }
            // Only these three types have ElectricityConsumed; the tower rail has no power to
            // check.
            Assert.Equal(0, m_db.All<StackerProto>().Single().ElectricityConsumed.Quantity);
            Assert.Equal(0, m_db.All<StackerTowerProto>().Single().ElectricityConsumed.Quantity);
            Assert.All(m_db.All<OreSortingPlantProto>(), plant => Assert.Equal(0, plant.ElectricityConsumed.Quantity));
        }

        [Fact]
        public void SmallDieselGeneratorGivesTwiceItsElectricity()
        {
            Load().Dispose();

            // The stock generator gives 200, its first visible output is that electricity.
            ElectricityGeneratorFromProductProto generator = m_db.All<ElectricityGeneratorFromProductProto>().Single();
            RecipeOutput output = generator.AllUserVisibleOutputs.ToArray()[0];
            // Both OutputElectricity and the visible electricity output must double from 200 to
            // 400, while the output's two flags stay unchanged.
            Assert.Equal((400, "Electricity", 400, false, true), (generator.OutputElectricity.Quantity, output.Product, output.Quantity, output.TriggerAtStart, output.HideInUi));
        }

        [Fact]
        public void DepotsOfferTheFourNewVehiclesMadeFromStockOnes()
        {
            Load().Dispose();

            // The stock excavator mines 1 and 0.5 with a maintenance of 6; the loose-material
            // truck, after a fluid one, carries 30, 90 at the default 3x.
            ExcavatorProto loader = Get<ExcavatorProto>("FreeT2Stacker_PoweredConveyorLoader");
            Assert.Equal(3, loader.Costs.Maintenance.PerMonth);
            foreach (string id in new[] { "PoweredConveyorLoader", "MZ9900", "MZ6000" })
            {
                Assert.Equal(new[] { 3f, 1.5f }, Get<ExcavatorProto>("FreeT2Stacker_" + id).MinedThickness.ToArray().Select(t => t.Value));
            }
            TruckProto mz3000 = Get<TruckProto>("FreeT2Stacker_MZ3000");
            // The fluid truck is registered first, so capacity 90 with Loose proves MZ3000 was
            // built from the loose truck and not just the first truck.
            Assert.Equal((90, "Loose"), (mz3000.CapacityBase, mz3000.ProductType.Value.Name));
            // Depots come in registration order: the T2 depot adds MZ9900 and the T3 depot adds
            // the loader, each list in the order the mod added them.
            Assert.Equal(
                new[] { "MZ6000 MZ3000", "MZ6000 MZ9900 MZ3000", "MZ6000 MZ9900 PoweredConveyorLoader MZ3000" },
                m_db.All<VehicleDepotProto>().Select(depot => Names(depot.BuildableEntities.Select(e => e.Id))));
        }

        [Fact]
        public void StartUnlockNodeUnlocksTheTowerRailLargeOrePlantAndFourVehicles()
        {
            Load().Dispose();

            ResearchNodeProto node = Get<ResearchNodeProto>("FreeT2Stacker_StartUnlock");
            // The order of the unlocks is checked as well as their set.
            Assert.Equal("StackerTower StackerTowerRail OreSortingPlantT2 MZ6000 MZ3000 PoweredConveyorLoader MZ9900", Names(node.Unlocks));
            Assert.All(node.Unlocks, id => m_db.GetOrThrow<Proto>(id));
        }

        [Fact]
        public void LoaderDrivesToTheLoadingTileInsteadOfWaitingUntilTheModIsUnloaded()
        {
            FreeT2StackerMod mod = Load();
            Excavator loader = new Excavator(Get<ExcavatorProto>("FreeT2Stacker_PoweredConveyorLoader"));
            Excavator stockExcavator = new Excavator(m_db.GetOrThrow<ExcavatorProto>(Ids.Vehicles.Excavator));

            loader.WaitForTruck(new Tile2i(4, 7), Direction90.MinusY);
            stockExcavator.WaitForTruck(new Tile2i(4, 7), Direction90.MinusY);
            // Only the loader may enqueue a job, so exactly one job is expected, aimed at that
            // tile and direction.
            NavigateToJob job = Assert.Single(m_jobs.Enqueued);
            Assert.Equal((loader, 4, 7, Direction90.MinusY), (job.Vehicle, job.Goal.Tile.X, job.Goal.Tile.Y, job.Goal.Direction));
            Assert.Equal((false, true), (loader.IsWaitingForTruck, stockExcavator.IsWaitingForTruck));

            mod.Dispose();
            loader.WaitForTruck(new Tile2i(4, 7), Direction90.MinusY);
            // After Dispose the loader waits again and enqueues nothing, so the count stays at 1.
            Assert.Equal((true, 1), (loader.IsWaitingForTruck, m_jobs.Enqueued.Count));
        }
    }
}
