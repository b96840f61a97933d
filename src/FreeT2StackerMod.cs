/*
 * Retunes game prototypes while the mod loads. Config multipliers scale truck capacity, tree
 * planter capacity and tree harvester timings. Stackers and ore sorting plants get zero build,
 * worker, maintenance and electricity costs, and the small diesel generator's output is doubled.
 * Custom vehicles are added to the vehicle depots and to a zero-cost research node. The mod class
 * works in stages: the constructor builds a Harmony instance and hands it to
 * PoweredConveyorLoaderRuntime, EarlyInit passes in job and goal factories, RegisterPrototypes
 * rewrites vehicles and then registers FreeT2StackerData, and Dispose shuts down the runtime and
 * removes the patches.
 */
using System;
using System.Reflection;
using Mafi;
using Mafi.Collections;
using Mafi.Collections.ImmutableCollections;
using Mafi.Core.Buildings.OreSorting;
using Mafi.Core.Buildings.VehicleDepots;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Dynamic;
using Mafi.Core.Factory.Recipes;
using Mafi.Core.Factory.Transports;
using Mafi.Core.Maintenance;
using Mafi.Core.Mods;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Core.Research;
using Mafi.Core.Vehicles.Excavators;
using Mafi.Core.Vehicles.Jobs;
using Mafi.Core.Vehicles.Trucks;
using Mafi.Core.PathFinding.Goals;
using Mafi.Core.Vehicles.TreeHarvesters;
using Mafi.Core.Vehicles.TreePlanters;
using Mafi.Base;
using Mafi.Base.Prototypes.Machines.PowerGenerators;
using Mafi.Core.Economy;
using HarmonyLib;

namespace FreeT2Stacker
{
    /// <summary>
    /// Free T2 Stacker mod entry point.
    ///
    /// What this mod changes:
    ///   - The tier-2 stacker tower and tier-1 stacker tower cost 0 to build and 0 upkeep.
    ///   - Stock excavator bucket capacities are left unchanged.
    ///   - Tree harvester work speed is 5x by default; tree planter capacity and truck carrying
    ///     capacity are each 3x by default.
    ///   - The small stock diesel generator gives twice its stock electricity output.
    ///   - Both ore sorting plants cost 0 to build and operate.
    /// </summary>
    public sealed class FreeT2StackerMod : DataOnlyMod
    {
        internal const int LoaderMiningMultiplier = 3;
        // Gameplay tuning is centralized in modconfigs.json. Edit FreeTier2Stackers/modconfigs.json:
        // tree_harvester_speed_multiplier, truck_capacity_multiplier, tree_planter_capacity_multiplier.
        // Keep multipliers at least 1.
        private const int DefaultTreeHarvesterSpeedMultiplier = 5;
        /// <summary>
        /// The defaults are used when a config key is absent or cannot be read; each is at least 1,
        /// so the fallback path also keeps that floor.
        /// </summary>
        private const int DefaultTruckCapacityMultiplier = 3;
        private const int DefaultTreePlanterCapacityMultiplier = 3;
        /// <summary>
        /// Created once in the constructor; its Id later scopes UnpatchAll in Dispose to this
        /// instance's patches only.
        /// </summary>
        private readonly Harmony m_harmony;

        public FreeT2StackerMod(ModManifest manifest) : base(manifest)
        {
            // The Harmony id must be unique per mod, because Dispose unpatches by this id.
            m_harmony = new Harmony("modder.free-t2-stacker.powered-conveyor-loader");
            // Patches are applied at construction, before EarlyInit supplies the factories through
            // Initialize.
            PoweredConveyorLoaderRuntime.Apply(m_harmony);
            Log.Info("Free T2 Stacker: constructed");
        }

        public override void EarlyInit(DependencyResolver resolver)
        {
            // Both factories are resolved from the dependency resolver here and handed to the
            // runtime for later use.
            PoweredConveyorLoaderRuntime.Initialize(
                resolver.Resolve<NavigateToJob.Factory>(),
                resolver.Resolve<TilePositionAndDirectionVehicleGoal.Factory>());
        }

        public override void Dispose()
        {
            // The runtime is shut down before its Harmony patches are removed. The null check
            // guards Dispose when the constructor did not finish.
            PoweredConveyorLoaderRuntime.Shutdown();
            if (m_harmony != null)
            {
                m_harmony.UnpatchAll(m_harmony.Id);
            }

            base.Dispose();
        }

        public override void RegisterPrototypes(ProtoRegistrator registrator)
        {
            // Each multiplier is read independently. A bad value for one key falls back to its own
            // default without affecting the others.
            int treeHarvesterSpeedMultiplier = GetConfigInt(
                "tree_harvester_speed_multiplier",
                DefaultTreeHarvesterSpeedMultiplier);
            int truckCapacityMultiplier = GetConfigInt(
                "truck_capacity_multiplier",
                DefaultTruckCapacityMultiplier);
            int treePlanterCapacityMultiplier = GetConfigInt(
                "tree_planter_capacity_multiplier",
                DefaultTreePlanterCapacityMultiplier);
            // Vehicle overrides run before the mod data is registered, and they touch only the
            // prototypes enumerable from PrototypesDb at this call.
            ApplyVehicleOverrides(
                registrator,
                treeHarvesterSpeedMultiplier,
                truckCapacityMultiplier,
                treePlanterCapacityMultiplier);
            registrator.RegisterData<FreeT2StackerData>();
        }

        private void ApplyVehicleOverrides(
            ProtoRegistrator registrator,
            int treeHarvesterSpeedMultiplier,
            int truckCapacityMultiplier,
            int treePlanterCapacityMultiplier)
        {
            int truckCount = 0;
            // Every truck prototype is scaled the same way. With the default 3, a CapacityBase of
            // 20 becomes 60.
            foreach (TruckProto truck in registrator.PrototypesDb.All<TruckProto>())
            {
                SetReadonlyField(truck, "CapacityBase", truck.CapacityBase * truckCapacityMultiplier);
                truckCount++;
            }

            int planterCount = 0;
            // Planter Capacity is multiplied in place. With the default 3, a capacity of 10
            // becomes 30.
            foreach (TreePlanterProto planter in registrator.PrototypesDb.All<TreePlanterProto>())
            {
                SetReadonlyField(planter, "Capacity", planter.Capacity * treePlanterCapacityMultiplier);
                planterCount++;
            }

            int harvesterCount = 0;
            // HarvestTimings is replaced with a new Timings whose durations are divided by the
            // speed multiplier, so a higher multiplier means shorter steps.
            foreach (TreeHarvesterProto harvester in registrator.PrototypesDb.All<TreeHarvesterProto>())
            {
                SetReadonlyField(
                    harvester,
                    "HarvestTimings",
                    ScaleHarvesterTimings(harvester.HarvestTimings, treeHarvesterSpeedMultiplier));
                harvesterCount++;
            }

            Log.Info(
                "Free T2 Stacker: stock excavator digging and bucket capacities left unchanged; " +
                "updated " + harvesterCount + " tree harvesters (" + treeHarvesterSpeedMultiplier + "x work speed), " +
                truckCount + " trucks (" + truckCapacityMultiplier + "x capacity), and " +
                planterCount + " tree planters (" + treePlanterCapacityMultiplier + "x capacity).");
        }

        public override void MigrateJsonConfig(VersionSlim savedVersion, Dict<string, object> savedValues)
        {
            // No config changes yet.
        }

        /// <summary>
        /// Values below 1 are clamped up to 1, so 0 or -2 in the config becomes 1, which leaves the
        /// vehicle unchanged. On any exception the fallback is returned unclamped.
        /// </summary>
        private int GetConfigInt(string name, int fallback)
        {
            try
            {
                return Math.Max(1, JsonConfig.GetInt(name, fallback));
            }
            catch (Exception ex)
            {
                Log.Warning("Free T2 Stacker: failed to read config '" + name + "', using " + fallback + ". Error: " + ex.Message);
                return fallback;
            }
        }

        /// <summary>
        /// Copies the input into a new array and multiplies every thickness by the multiplier, so
        /// the passed array is left untouched. An empty input gives an empty result.
        /// </summary>
        internal static ImmutableArray<ThicknessTilesF> ScaleMinedThickness(ImmutableArray<ThicknessTilesF> thicknesses, int multiplier)
        {
            ThicknessTilesF[] scaled = thicknesses.ToArray();
            for (int i = 0; i < scaled.Length; i++)
            {
                scaled[i] *= multiplier;
            }
            return new ImmutableArray<ThicknessTilesF>(scaled);
        }

        /// <summary>
        /// All ten timing phases are divided by the same divisor. Keeping the constructor argument
        /// order aligned with the Timings fields is essential, because swapped phases would compile
        /// silently.
        /// </summary>
        private static TreeHarvesterProto.Timings ScaleHarvesterTimings(TreeHarvesterProto.Timings timings, int divisor)
        {
            return new TreeHarvesterProto.Timings(
                DivideDuration(timings.ToPrepareForHarvestDuration, divisor),
                DivideDuration(timings.ToTreeLayingDownDuration, divisor),
                DivideDuration(timings.ToTreeAboveTruckDuration, divisor),
                DivideDuration(timings.ToTreeOnTruckDuration, divisor),
                DivideDuration(timings.ToArmUpDuration, divisor),
                DivideDuration(timings.ToFoldedDuration, divisor),
                DivideDuration(timings.CuttingDuration, divisor),
                DivideDuration(timings.TrimmingDuration, divisor),
                DivideDuration(timings.MoveToNextSectionDuration, divisor),
                DivideDuration(timings.CutNextSectionDuration, divisor));
        }

        /// <summary>
        /// Integer division floored at one tick. With a divisor of 5, 12 ticks become 2 and 3 ticks
        /// become 1 instead of 0. A divisor of 1 or less, or a non-positive duration, is returned
        /// as is.
        /// </summary>
        private static Duration DivideDuration(Duration duration, int divisor)
        {
            if (divisor <= 1 || duration.Ticks <= 0)
            {
                return duration;
            }
            return new Duration(Math.Max(1, duration.Ticks / divisor));
        }

        /// <summary>
        /// Writes a field by name on the object's runtime type. A private field declared only on a
        /// base class is not found and raises MissingFieldException, as does a renamed field.
        /// </summary>
        private static void SetReadonlyField<T>(object target, string fieldName, T value)
        {
            FieldInfo field = target.GetType().GetField(fieldName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (field == null)
            {
                throw new MissingFieldException(target.GetType().FullName, fieldName);
            }
            field.SetValue(target, value);
        }
    }

    internal sealed partial class FreeT2StackerData : IModData
    {
        private static readonly ResearchNodeProto.ID StartUnlockResearchId = new ResearchNodeProto.ID("FreeT2Stacker_StartUnlock");
        internal static readonly DynamicEntityProto.ID PoweredConveyorLoaderId = new DynamicEntityProto.ID("FreeT2Stacker_PoweredConveyorLoader");
        private static readonly DynamicEntityProto.ID Mz9900Id = new DynamicEntityProto.ID("FreeT2Stacker_MZ9900");
        private static readonly DynamicEntityProto.ID Mz6000Id = new DynamicEntityProto.ID("FreeT2Stacker_MZ6000");
        private static readonly DynamicEntityProto.ID Mz3000Id = new DynamicEntityProto.ID("FreeT2Stacker_MZ3000");

        public void RegisterData(ProtoRegistrator registrator)
        {
            // GetOrThrow makes registration fail fast if any base-game prototype id is absent.
            StackerProto stacker = registrator.PrototypesDb.GetOrThrow<StackerProto>(Mafi.Base.Ids.Transports.Stacker);
            StackerTowerProto stackerTower = registrator.PrototypesDb.GetOrThrow<StackerTowerProto>(Mafi.Base.Ids.Transports.StackerTower);
            StackerTowerRailProto stackerTowerRail = registrator.PrototypesDb.GetOrThrow<StackerTowerRailProto>(Mafi.Base.Ids.Transports.StackerTowerRail);
            OreSortingPlantProto oreSortingPlantT1 = registrator.PrototypesDb.GetOrThrow<OreSortingPlantProto>(Mafi.Base.Ids.Buildings.OreSortingPlantT1);
            OreSortingPlantProto oreSortingPlantT2 = registrator.PrototypesDb.GetOrThrow<OreSortingPlantProto>(Mafi.Base.Ids.Buildings.OreSortingPlantT2);
            ElectricityGeneratorFromProductProto smallDieselGenerator =
                registrator.PrototypesDb.GetOrThrow<ElectricityGeneratorFromProductProto>(
                    Mafi.Base.Ids.Machines.DieselGenerator);
            // Creation order matters: the loader is passed into CreateMz9900, and the resulting
            // MZ9900 is passed into CreateMz6000.
            ExcavatorProto poweredConveyorLoader = CreatePoweredConveyorLoader(registrator);
            ExcavatorProto mz9900 = CreateMz9900(registrator, poweredConveyorLoader);
            ExcavatorProto mz6000 = CreateMz6000(registrator, mz9900);
            TruckProto mz3000 = CreateMz3000(registrator);
            VehicleDepotProto vehiclesDepot = registrator.PrototypesDb.GetOrThrow<VehicleDepotProto>(Mafi.Base.Ids.Buildings.VehiclesDepot);
            VehicleDepotProto vehiclesDepotT2 = registrator.PrototypesDb.GetOrThrow<VehicleDepotProto>(Mafi.Base.Ids.Buildings.VehiclesDepotT2);
            VehicleDepotProto vehiclesDepotT3 = registrator.PrototypesDb.GetOrThrow<VehicleDepotProto>(Mafi.Base.Ids.Buildings.VehiclesDepotT3);
            // The tier 1 depot offers MZ6000 and MZ3000, tier 2 adds MZ9900, and tier 3 adds the
            // powered conveyor loader.
            vehiclesDepot.AddBuildableEntity(mz6000);
            vehiclesDepot.AddBuildableEntity(mz3000);
            vehiclesDepotT2.AddBuildableEntity(mz6000);
            vehiclesDepotT2.AddBuildableEntity(mz9900);
            vehiclesDepotT2.AddBuildableEntity(mz3000);
            vehiclesDepotT3.AddBuildableEntity(mz6000);
            vehiclesDepotT3.AddBuildableEntity(mz9900);
            vehiclesDepotT3.AddBuildableEntity(poweredConveyorLoader);
            vehiclesDepotT3.AddBuildableEntity(mz3000);
            // With both flags true, construction cost, workers and maintenance are cleared; only
            // default priority is kept.
            SetEntityCosts(stacker, true, true);
            SetEntityCosts(stackerTower, true, true);
            SetEntityCosts(stackerTowerRail, true, true);
            SetEntityCosts(oreSortingPlantT1, true, true);
            SetEntityCosts(oreSortingPlantT2, true, true);
            // Electricity is zeroed for the stacker, the stacker tower and both sorting plants.
            // The tower rail is given only zero costs.
            SetElectricityToZero(stacker);
            SetElectricityToZero(stackerTower);
            SetElectricityToZero(oreSortingPlantT1);
            SetElectricityToZero(oreSortingPlantT2);
            DoubleDieselGeneratorOutput(smallDieselGenerator);
            // The node has research cost 0 and unlocks the stacker tower, its rails, the large ore
            // sorting plant and all four mod vehicles.
            registrator.ResearchNodeProtoBuilder
                .Start("Free T2 stacker unlock", StartUnlockResearchId, 0, "title of a research node in the research tree")
                .Description("Makes the Tier 2 stacker tower, its rail extensions, and the large ore sorting plant available from game start.", "description of a research node in the research tree")
                .AddLayoutEntityToUnlock(Mafi.Base.Ids.Transports.StackerTower, false)
                .AddLayoutEntityToUnlock(Mafi.Base.Ids.Transports.StackerTowerRail, false)
                .AddLayoutEntityToUnlock(Mafi.Base.Ids.Buildings.OreSortingPlantT2, false)
                .AddVehicleToUnlock(Mz6000Id)
                .AddVehicleToUnlock(Mz3000Id)
                .AddVehicleToUnlock(PoweredConveyorLoaderId)
                .AddVehicleToUnlock(Mz9900Id)
                .BuildAndAdd()
                .SetAvailability(false);
            Log.Info("Free T2 Stacker: both stackers and both ore sorting plants set to zero build and operating costs; small diesel generator output doubled; MZ3000, MZ6000, MZ9900, and MZ9000 registered; start unlock registered");
        }

        /// <summary>
        /// Copies the donor's construction cost, priority and workers, halving only the
        /// maintenance.
        /// </summary>
        private static EntityCosts CreateHalfUpkeepVehicleCosts(EntityProto donor)
        {
            EntityCosts donorCosts = donor.Costs;
            MaintenanceCosts maintenance = donorCosts.Maintenance / 2;
            return new EntityCosts(donorCosts.BaseConstructionCost, donorCosts.DefaultPriority, donorCosts.Workers, maintenance);
        }

        private static bool IsLooseMaterialHaulingTruck(TruckProto truck)
        {
            // A truck without a product type counts as hauling loose material, as does one whose
            // type matches the loose product type.
            return !truck.ProductType.HasValue || truck.ProductType.Value.Matches(LooseProductProto.ProductType);
        }

        /// <summary>
        /// Sets entity/building costs (constructionCost, defaultPriority, workers, maintenance)
        /// through the non-public setter of the Costs property.
        /// </summary>
        private static void SetEntityCosts(EntityProto proto, bool freeConstruction, bool freeOperation)
        {
            // A new EntityCosts is built rather than mutated, and it is then stored through the
            // property setter.
            EntityCosts origCosts = proto.Costs;
            AssetValue construction = freeConstruction ? AssetValue.Empty : origCosts.BaseConstructionCost;
            int defaultPriority = origCosts.DefaultPriority;
            int workers = freeOperation ? 0 : origCosts.Workers;
            // default(MaintenanceCosts) stands for no maintenance when operation is free.
            MaintenanceCosts maintenance = freeOperation ? default(MaintenanceCosts) : origCosts.Maintenance;
            EntityCosts newCosts = new EntityCosts(construction, defaultPriority, workers, maintenance);
            // GetSetMethod(true) also returns a non-public setter. A missing property or setter
            // throws instead of silently leaving the costs unchanged.
            MethodInfo setter = typeof(EntityProto).GetProperty("Costs")?.GetSetMethod(true);
            if (setter == null)
            {
                throw new InvalidOperationException(
                    "Free T2 Stacker could not update entity costs for '" + proto.Id + "'. " +
                    "The game API may have changed.");
            }
            setter.Invoke(proto, new object[] { newCosts });
        }

        private static void SetElectricityToZero(object proto)
        {
            // Electricity.Zero is written straight into the property's backing field, because the
            // property has no setter to call.
            SetReadonlyAutoProperty(proto, "ElectricityConsumed", Electricity.Zero);
        }

        private static void DoubleDieselGeneratorOutput(ElectricityGeneratorFromProductProto generator)
        {
            // The doubled value is computed once and reused, so the generator's real output and
            // its displayed recipe output stay equal.
            Electricity doubledOutput = generator.OutputElectricity * 2;
            SetReadonlyAutoProperty(generator, "OutputElectricity", doubledOutput);

            // The visible outputs are copied into a mutable array so the first entry can be
            // replaced, then stored back as a new immutable array.
            RecipeOutput[] outputs = generator.AllUserVisibleOutputs.ToArray();
            if (outputs.Length == 0)
            {
                throw new InvalidOperationException("Free T2 Stacker found no visible outputs on the small diesel generator.");
            }

            RecipeOutput first = outputs[0];
            // Only the first visible output is rewritten, using the doubled electricity quantity;
            // product, trigger timing and UI visibility are copied unchanged.
            outputs[0] = new RecipeOutput(first.Product, doubledOutput.Quantity, first.TriggerAtStart, first.HideInUi);
            SetReadonlyAutoProperty(generator, "AllUserVisibleOutputs", new ImmutableArray<RecipeOutput>(outputs));
        }

        private static void SetReadonlyAutoProperty<T>(object target, string propertyName, T value)
        {
            // Builds the name C# uses for an auto-property's hidden backing field. The property
            // must be declared on the object's own runtime type, because private fields of base
            // classes are not returned by GetField.
            string backingFieldName = "<" + propertyName + ">k__BackingField";
            FieldInfo field = target.GetType().GetField(backingFieldName, BindingFlags.Instance | BindingFlags.NonPublic);
            if (field == null)
            {
                throw new MissingFieldException(target.GetType().FullName, backingFieldName);
            }
            field.SetValue(target, value);
        }
    }
}
