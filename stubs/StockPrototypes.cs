// A plain stand-in for the game's API, not the game: the stock prototypes that the game registers
// before any mod, shared by the example and the tests.
using System.Linq;
using Mafi.Base.Prototypes.Machines.PowerGenerators;
using Mafi.Collections.ImmutableCollections;
using Mafi.Core.Buildings.OreSorting;
using Mafi.Core.Buildings.VehicleDepots;
using Mafi.Core.Economy;
using Mafi.Core.Entities;
using Mafi.Core.Factory.Recipes;
using Mafi.Core.Factory.Transports;
using Mafi.Core.Maintenance;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Core.Vehicles.Excavators;
using Mafi.Core.Vehicles.TreeHarvesters;
using Mafi.Core.Vehicles.TreePlanters;
using Mafi.Core.Vehicles.Trucks;

namespace Mafi.Base
{
    public static class Ids
    {
        public static class Transports
        {
            public static readonly Proto.ID Stacker = new Proto.ID("Stacker");
            public static readonly Proto.ID StackerTower = new Proto.ID("StackerTower");
            public static readonly Proto.ID StackerTowerRail = new Proto.ID("StackerTowerRail");
        }

        public static class Buildings
        {
            public static readonly Proto.ID OreSortingPlantT1 = new Proto.ID("OreSortingPlantT1");
            public static readonly Proto.ID OreSortingPlantT2 = new Proto.ID("OreSortingPlantT2");
            public static readonly Proto.ID VehiclesDepot = new Proto.ID("VehiclesDepot");
            public static readonly Proto.ID VehiclesDepotT2 = new Proto.ID("VehiclesDepotT2");
            public static readonly Proto.ID VehiclesDepotT3 = new Proto.ID("VehiclesDepotT3");
        }

        public static class Machines
        {
            public static readonly Proto.ID DieselGenerator = new Proto.ID("DieselGenerator");
        }

        public static class Vehicles
        {
            public static readonly Proto.ID Excavator = new Proto.ID("Excavator");
        }
    }

    public static class StockPrototypes
    {
        public static ProtosDb Create()
        {
            EntityCosts costs = new EntityCosts(new AssetValue(40), 5, 4, new MaintenanceCosts(6));
            ProtosDb db = new ProtosDb();
            db.Add(new StackerProto(Ids.Transports.Stacker, costs, new Electricity(100)));
            db.Add(new StackerTowerProto(Ids.Transports.StackerTower, costs, new Electricity(200)));
            db.Add(new StackerTowerRailProto(Ids.Transports.StackerTowerRail, costs));
            db.Add(new OreSortingPlantProto(Ids.Buildings.OreSortingPlantT1, costs, new Electricity(60)));
            db.Add(new OreSortingPlantProto(Ids.Buildings.OreSortingPlantT2, costs, new Electricity(150)));
            RecipeOutput[] outputs = { new RecipeOutput("Electricity", 200, false, true), new RecipeOutput("Exhaust", 4, true, false) };
            db.Add(new ElectricityGeneratorFromProductProto(Ids.Machines.DieselGenerator, costs, new Electricity(200), new ImmutableArray<RecipeOutput>(outputs)));
            db.Add(new VehicleDepotProto(Ids.Buildings.VehiclesDepot, costs));
            db.Add(new VehicleDepotProto(Ids.Buildings.VehiclesDepotT2, costs));
            db.Add(new VehicleDepotProto(Ids.Buildings.VehiclesDepotT3, costs));
            ThicknessTilesF[] thickness = { new ThicknessTilesF(1f), new ThicknessTilesF(0.5f) };
            db.Add(new ExcavatorProto(Ids.Vehicles.Excavator, costs, new ImmutableArray<ThicknessTilesF>(thickness)));
            db.Add(new TruckProto(new Proto.ID("TruckFluid"), costs, 20, new ProductType("Fluid")));
            db.Add(new TruckProto(new Proto.ID("TruckLoose"), costs, 30, LooseProductProto.ProductType));
            db.Add(new TreePlanterProto(new Proto.ID("TreePlanter"), costs, 10));
            Duration[] d = new[] { 30, 60, 25, 20, 15, 40, 50, 35, 10, 3 }.Select(ticks => new Duration(ticks)).ToArray();
            TreeHarvesterProto.Timings timings = new TreeHarvesterProto.Timings(d[0], d[1], d[2], d[3], d[4], d[5], d[6], d[7], d[8], d[9]);
            db.Add(new TreeHarvesterProto(new Proto.ID("TreeHarvester"), costs, timings));
            return db;
        }
    }
}
