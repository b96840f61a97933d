// A plain stand-in for the game's API, not the game: values, logging and the dependency resolver.
using System;
using System.Collections.Generic;

namespace Mafi
{
    public static class Log
    {
        public static void Info(string message) => Console.WriteLine("[info] " + message);

        public static void Warning(string message) => Console.WriteLine("[warning] " + message);
    }

    public sealed class DependencyResolver
    {
        private readonly Dictionary<Type, object> m_instances = new Dictionary<Type, object>();

        public void Register<T>(T instance) => m_instances[typeof(T)] = instance;

        public T Resolve<T>() => (T)m_instances[typeof(T)];
    }

    public readonly struct Duration
    {
        public readonly int Ticks;

        public Duration(int ticks) => Ticks = ticks;
    }

    public readonly struct ThicknessTilesF
    {
        public readonly float Value;

        public ThicknessTilesF(float value) => Value = value;

        public static ThicknessTilesF operator *(ThicknessTilesF thickness, int multiplier) => new ThicknessTilesF(thickness.Value * multiplier);
    }

    public readonly struct Electricity
    {
        public static readonly Electricity Zero = new Electricity(0);
        public readonly int Quantity;

        public Electricity(int quantity) => Quantity = quantity;

        public static Electricity operator *(Electricity electricity, int multiplier) => new Electricity(electricity.Quantity * multiplier);
    }

    public sealed class VersionSlim
    {
    }

    public readonly struct Tile2i
    {
        public readonly int X;
        public readonly int Y;

        public Tile2i(int x, int y)
        {
            X = x;
            Y = y;
        }
    }

    public enum Direction90
    {
        PlusX,
        PlusY,
        MinusX,
        MinusY,
    }
}

namespace Mafi.Collections
{
    public class Dict<TKey, TValue> : Dictionary<TKey, TValue>
    {
    }
}

namespace Mafi.Collections.ImmutableCollections
{
    public readonly struct ImmutableArray<T>
    {
        private readonly T[] m_items;

        public ImmutableArray(T[] items) => m_items = (T[])items.Clone();

        public T[] ToArray() => (T[])m_items.Clone();
    }
}

namespace Mafi.Core.Economy
{
    public readonly struct AssetValue
    {
        public static readonly AssetValue Empty = new AssetValue(0);
        public readonly int Amount;

        public AssetValue(int amount) => Amount = amount;
    }
}

namespace Mafi.Core.Maintenance
{
    public readonly struct MaintenanceCosts
    {
        public readonly int PerMonth;

        public MaintenanceCosts(int perMonth) => PerMonth = perMonth;

        public static MaintenanceCosts operator /(MaintenanceCosts costs, int divisor) => new MaintenanceCosts(costs.PerMonth / divisor);
    }
}

namespace Mafi.Core.Products
{
    public readonly struct ProductType
    {
        public readonly string Name;

        public ProductType(string name) => Name = name;

        public bool Matches(ProductType other) => Name == other.Name;
    }

    public static class LooseProductProto
    {
        public static readonly ProductType ProductType = new ProductType("Loose");
    }
}

namespace Mafi.Core.Factory.Recipes
{
    public sealed class RecipeOutput
    {
        public readonly string Product;
        public readonly int Quantity;
        public readonly bool TriggerAtStart;
        public readonly bool HideInUi;

        public RecipeOutput(string product, int quantity, bool triggerAtStart, bool hideInUi)
        {
            Product = product;
            Quantity = quantity;
            TriggerAtStart = triggerAtStart;
            HideInUi = hideInUi;
        }
    }
}
