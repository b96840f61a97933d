/*
 * Builds the mod's four new vehicles and adds each to the prototype database. The powered conveyor
 * loader copies the stock excavator, with its mined thickness scaled by the loader multiplier.
 * MZ9900 copies the loader and MZ6000 copies MZ9900, so each of these needs the prototype returned
 * by the step before. MZ3000 copies the first loose-material truck. Every copy takes its costs
 * from CreateHalfUpkeepVehicleCosts on its donor.
 */
using System;
using System.Linq;
using Mafi;
using Mafi.Collections.ImmutableCollections;
using Mafi.Core.Entities.Dynamic;
using Mafi.Core.Mods;
using Mafi.Core.Vehicles.Excavators;
using Mafi.Core.Vehicles.Trucks;

namespace FreeT2Stacker
{
    internal sealed partial class FreeT2StackerData
    {
        private static ExcavatorProto CreatePoweredConveyorLoader(ProtoRegistrator registrator)
        {
            ExcavatorProto donor = registrator.PrototypesDb.GetOrThrow<ExcavatorProto>(Mafi.Base.Ids.Vehicles.Excavator);
            // With the stock thickness of 1 and 0.5, the tests expect 3 and 1.5 here.
            return AddExcavator(
                registrator,
                PoweredConveyorLoaderId,
                donor,
                FreeT2StackerMod.ScaleMinedThickness(donor.MinedThickness, FreeT2StackerMod.LoaderMiningMultiplier));
        }

        private static ExcavatorProto CreateMz9900(ProtoRegistrator registrator, ExcavatorProto poweredConveyorLoader)
        {
            // The donor's MinedThickness is passed on unchanged, so all three excavators mine the
            // same depths.
            return AddExcavator(registrator, Mz9900Id, poweredConveyorLoader, poweredConveyorLoader.MinedThickness);
        }

        private static ExcavatorProto CreateMz6000(ProtoRegistrator registrator, ExcavatorProto mz9900)
        {
            return AddExcavator(registrator, Mz6000Id, mz9900, mz9900.MinedThickness);
        }

        private static ExcavatorProto AddExcavator(
            ProtoRegistrator registrator,
            DynamicEntityProto.ID id,
            ExcavatorProto donor,
            ImmutableArray<ThicknessTilesF> minedThickness)
        {
            ExcavatorProto excavator = new ExcavatorProto(id, CreateHalfUpkeepVehicleCosts(donor), minedThickness);
            registrator.PrototypesDb.Add(excavator);
            return excavator;
        }

        private static TruckProto CreateMz3000(ProtoRegistrator registrator)
        {
            // The donor's capacity was already multiplied by RegisterPrototypes, which runs first.
            TruckProto donor = registrator.PrototypesDb.All<TruckProto>().FirstOrDefault(IsLooseMaterialHaulingTruck);
            // FirstOrDefault takes the first matching truck in registration order. With no match
            // it gives null, and loading stops here rather than building a truck from nothing.
            if (donor == null)
            {
                throw new InvalidOperationException("Free T2 Stacker found no loose material truck to create the MZ3000 from.");
            }

            // Capacity and product type come straight from the donor, so MZ3000 carries the same
            // product that truck does.
            TruckProto mz3000 = new TruckProto(Mz3000Id, CreateHalfUpkeepVehicleCosts(donor), donor.CapacityBase, donor.ProductType);
            registrator.PrototypesDb.Add(mz3000);
            return mz3000;
        }
    }
}
