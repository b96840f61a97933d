using HarmonyLib;
using Mafi;
using Mafi.Core.PathFinding.Goals;
using Mafi.Core.Vehicles.Excavators;
using Mafi.Core.Vehicles.Jobs;

namespace FreeT2Stacker
{
    /// <summary>
    /// The powered conveyor loader feeds conveyors and needs no truck: where an excavator with a
    /// full bucket would wait for a truck at a loading tile, the loader drives to that tile and
    /// direction instead. Every other excavator waits as in the game.
    /// </summary>
    internal static class PoweredConveyorLoaderRuntime
    {
        private static NavigateToJob.Factory s_navigateToJobFactory;
        private static TilePositionAndDirectionVehicleGoal.Factory s_goalFactory;

        public static void Apply(Harmony harmony)
        {
            harmony.Patch(
                AccessTools.Method(typeof(Excavator), nameof(Excavator.WaitForTruck)),
                prefix: new HarmonyMethod(typeof(PoweredConveyorLoaderRuntime), nameof(WaitForTruckPrefix)));
        }

        public static void Initialize(
            NavigateToJob.Factory navigateToJobFactory,
            TilePositionAndDirectionVehicleGoal.Factory goalFactory)
        {
            s_navigateToJobFactory = navigateToJobFactory;
            s_goalFactory = goalFactory;
        }

        public static void Shutdown()
        {
            s_navigateToJobFactory = null;
            s_goalFactory = null;
        }

        private static bool WaitForTruckPrefix(Excavator __instance, Tile2i tile, Direction90 direction)
        {
            // Returning true runs the game's own wait. The loader waits too while the runtime has
            // no factories: before EarlyInit and after Shutdown.
            if (s_navigateToJobFactory == null
                || s_goalFactory == null
                || !__instance.Prototype.Id.Equals(FreeT2StackerData.PoweredConveyorLoaderId))
            {
                return true;
            }
            s_navigateToJobFactory.EnqueueJob(__instance, s_goalFactory.Create(tile, direction));
            return false;
        }
    }
}
