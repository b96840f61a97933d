// A plain stand-in for the game's API, not the game: the prototypes that the mod reads and changes,
// an excavator at its loading step, and the job and goal factories that send a vehicle somewhere.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Mafi.Collections.ImmutableCollections;
using Mafi.Core.Economy;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Dynamic;
using Mafi.Core.Factory.Recipes;
using Mafi.Core.Maintenance;
using Mafi.Core.PathFinding.Goals;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Core.Vehicles.Excavators;

namespace Mafi.Core.Prototypes
{
    public abstract class Proto
    {
        public readonly ID Id;

        protected Proto(ID id) => Id = id;

        public readonly struct ID
        {
            public readonly string Value;

            public ID(string value) => Value = value;

            public override string ToString() => Value;
        }
    }

    public sealed class ProtosDb
    {
        private readonly List<Proto> m_protos = new List<Proto>();

        public void Add(Proto proto) => m_protos.Add(proto);

        public IEnumerable<T> All<T>() where T : Proto => m_protos.OfType<T>();

        public T GetOrThrow<T>(Proto.ID id) where T : Proto
        {
            return All<T>().FirstOrDefault(p => p.Id.Value == id.Value) ?? throw new KeyNotFoundException("No " + typeof(T).Name + " with id " + id);
        }
    }
}

namespace Mafi.Core.Entities
{
    public sealed class EntityCosts
    {
        public readonly AssetValue BaseConstructionCost;
        public readonly int DefaultPriority;
        public readonly int Workers;
        public readonly MaintenanceCosts Maintenance;

        public EntityCosts(AssetValue baseConstructionCost, int defaultPriority, int workers, MaintenanceCosts maintenance)
        {
            BaseConstructionCost = baseConstructionCost;
            DefaultPriority = defaultPriority;
            Workers = workers;
            Maintenance = maintenance;
        }
    }

    public abstract class EntityProto : Proto
    {
        protected EntityProto(ID id, EntityCosts costs) : base(id) => Costs = costs;

        public EntityCosts Costs { get; private set; }
    }
}

namespace Mafi.Core.Entities.Dynamic
{
    public abstract class DynamicEntityProto : EntityProto
    {
        protected DynamicEntityProto(ID id, EntityCosts costs) : base(id, costs)
        {
        }
    }
}

namespace Mafi.Core.Factory.Transports
{
    public sealed class StackerProto : EntityProto
    {
        public StackerProto(ID id, EntityCosts costs, Electricity electricityConsumed) : base(id, costs) => ElectricityConsumed = electricityConsumed;

        public Electricity ElectricityConsumed { get; }
    }

    public sealed class StackerTowerProto : EntityProto
    {
        public StackerTowerProto(ID id, EntityCosts costs, Electricity electricityConsumed) : base(id, costs) => ElectricityConsumed = electricityConsumed;

        public Electricity ElectricityConsumed { get; }
    }

    public sealed class StackerTowerRailProto : EntityProto
    {
        public StackerTowerRailProto(ID id, EntityCosts costs) : base(id, costs)
        {
        }
    }
}

namespace Mafi.Core.Buildings.OreSorting
{
    public sealed class OreSortingPlantProto : EntityProto
    {
        public OreSortingPlantProto(ID id, EntityCosts costs, Electricity electricityConsumed) : base(id, costs) => ElectricityConsumed = electricityConsumed;

        public Electricity ElectricityConsumed { get; }
    }
}

namespace Mafi.Core.Buildings.VehicleDepots
{
    public sealed class VehicleDepotProto : EntityProto
    {
        public readonly List<DynamicEntityProto> BuildableEntities = new List<DynamicEntityProto>();

        public VehicleDepotProto(ID id, EntityCosts costs) : base(id, costs)
        {
        }

        public void AddBuildableEntity(DynamicEntityProto entity) => BuildableEntities.Add(entity);
    }
}

namespace Mafi.Base.Prototypes.Machines.PowerGenerators
{
    public sealed class ElectricityGeneratorFromProductProto : EntityProto
    {
        public ElectricityGeneratorFromProductProto(ID id, EntityCosts costs, Electricity outputElectricity, ImmutableArray<RecipeOutput> allUserVisibleOutputs) : base(id, costs)
        {
            OutputElectricity = outputElectricity;
            AllUserVisibleOutputs = allUserVisibleOutputs;
        }

        public Electricity OutputElectricity { get; }

        public ImmutableArray<RecipeOutput> AllUserVisibleOutputs { get; }
    }
}

namespace Mafi.Core.Vehicles.Excavators
{
    public sealed class ExcavatorProto : DynamicEntityProto
    {
        public readonly ImmutableArray<ThicknessTilesF> MinedThickness;

        public ExcavatorProto(ID id, EntityCosts costs, ImmutableArray<ThicknessTilesF> minedThickness) : base(id, costs) => MinedThickness = minedThickness;
    }

    public sealed class Excavator
    {
        public readonly ExcavatorProto Prototype;

        public Excavator(ExcavatorProto prototype) => Prototype = prototype;

        public bool IsWaitingForTruck { get; private set; }

        /// <summary>With a full bucket, the excavator waits at the loading tile for a truck.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void WaitForTruck(Tile2i tile, Direction90 direction) => IsWaitingForTruck = true;
    }
}

namespace Mafi.Core.Vehicles.Trucks
{
    public sealed class TruckProto : DynamicEntityProto
    {
        public readonly int CapacityBase;
        /// <summary>The one product type the truck carries, or none for any.</summary>
        public readonly ProductType? ProductType;

        public TruckProto(ID id, EntityCosts costs, int capacityBase, ProductType? productType) : base(id, costs)
        {
            CapacityBase = capacityBase;
            ProductType = productType;
        }
    }
}

namespace Mafi.Core.Vehicles.TreePlanters
{
    public sealed class TreePlanterProto : DynamicEntityProto
    {
        public readonly int Capacity;

        public TreePlanterProto(ID id, EntityCosts costs, int capacity) : base(id, costs) => Capacity = capacity;
    }
}

namespace Mafi.Core.Vehicles.TreeHarvesters
{
    public sealed class TreeHarvesterProto : DynamicEntityProto
    {
        public readonly Timings HarvestTimings;

        public TreeHarvesterProto(ID id, EntityCosts costs, Timings harvestTimings) : base(id, costs) => HarvestTimings = harvestTimings;

        public sealed class Timings
        {
            public readonly Duration ToPrepareForHarvestDuration, ToTreeLayingDownDuration, ToTreeAboveTruckDuration, ToTreeOnTruckDuration,
                ToArmUpDuration, ToFoldedDuration, CuttingDuration, TrimmingDuration, MoveToNextSectionDuration, CutNextSectionDuration;

            public Timings(
                Duration toPrepareForHarvestDuration, Duration toTreeLayingDownDuration, Duration toTreeAboveTruckDuration,
                Duration toTreeOnTruckDuration, Duration toArmUpDuration, Duration toFoldedDuration, Duration cuttingDuration,
                Duration trimmingDuration, Duration moveToNextSectionDuration, Duration cutNextSectionDuration)
            {
                ToPrepareForHarvestDuration = toPrepareForHarvestDuration;
                ToTreeLayingDownDuration = toTreeLayingDownDuration;
                ToTreeAboveTruckDuration = toTreeAboveTruckDuration;
                ToTreeOnTruckDuration = toTreeOnTruckDuration;
                ToArmUpDuration = toArmUpDuration;
                ToFoldedDuration = toFoldedDuration;
                CuttingDuration = cuttingDuration;
                TrimmingDuration = trimmingDuration;
                MoveToNextSectionDuration = moveToNextSectionDuration;
                CutNextSectionDuration = cutNextSectionDuration;
            }
        }
    }
}

namespace Mafi.Core.Research
{
    public sealed class ResearchNodeProto : Proto
    {
        public readonly string Title;
        public readonly List<ID> Unlocks = new List<ID>();
        public string Description;

        public ResearchNodeProto(ID id, string title) : base(id) => Title = title;

        public void SetAvailability(bool isAvailable)
        {
        }
    }

    public sealed class ResearchNodeProtoBuilder
    {
        private readonly ProtosDb m_db;
        private ResearchNodeProto m_node;

        public ResearchNodeProtoBuilder(ProtosDb db) => m_db = db;

        public ResearchNodeProtoBuilder Start(string title, Proto.ID id, int difficulty, string translationComment)
        {
            m_node = new ResearchNodeProto(id, title);
            return this;
        }

        public ResearchNodeProtoBuilder Description(string description, string translationComment)
        {
            m_node.Description = description;
            return this;
        }

        public ResearchNodeProtoBuilder AddLayoutEntityToUnlock(Proto.ID id, bool hideInUi)
        {
            m_node.Unlocks.Add(id);
            return this;
        }

        public ResearchNodeProtoBuilder AddVehicleToUnlock(Proto.ID id) => AddLayoutEntityToUnlock(id, false);

        public ResearchNodeProto BuildAndAdd()
        {
            m_db.Add(m_node);
            return m_node;
        }
    }
}

namespace Mafi.Core.PathFinding.Goals
{
    public sealed class TilePositionAndDirectionVehicleGoal
    {
        public readonly Tile2i Tile;
        public readonly Direction90 Direction;

        private TilePositionAndDirectionVehicleGoal(Tile2i tile, Direction90 direction)
        {
            Tile = tile;
            Direction = direction;
        }

        public sealed class Factory
        {
            public TilePositionAndDirectionVehicleGoal Create(Tile2i tile, Direction90 direction) => new TilePositionAndDirectionVehicleGoal(tile, direction);
        }
    }
}

namespace Mafi.Core.Vehicles.Jobs
{
    public sealed class NavigateToJob
    {
        public readonly Excavator Vehicle;
        public readonly TilePositionAndDirectionVehicleGoal Goal;

        private NavigateToJob(Excavator vehicle, TilePositionAndDirectionVehicleGoal goal)
        {
            Vehicle = vehicle;
            Goal = goal;
        }

        public sealed class Factory
        {
            public readonly List<NavigateToJob> Enqueued = new List<NavigateToJob>();

            public void EnqueueJob(Excavator vehicle, TilePositionAndDirectionVehicleGoal goal) => Enqueued.Add(new NavigateToJob(vehicle, goal));
        }
    }
}
