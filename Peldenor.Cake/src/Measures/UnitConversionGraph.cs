/*
 * Answers start-to-goal unit queries from a flat list of linear conversions, either with a stored
 * entry whose start and goal match or by joining two entries that lead to one shared base unit. A
 * static Default graph is built on first read from a fixed set of entries and used by
 * PressureMeasurement.TryConvert. The list can be changed at any time through the ICollection
 * members, and each search reads it at call time. Entry order matters, because every lookup takes
 * the first match.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Peldenor.Cake.Measures
{
    /// <summary>
    /// Conversions to a few base units; any two units are joined through one shared base unit at
    /// most.
    /// </summary>
    public class UnitConversionGraph : ICollection<UnitConversion>
    {
        /// <summary>
        /// Static, so assigning Default changes the lookups of every caller that reads Default
        /// afterwards.
        /// </summary>
        private static UnitConversionGraph defaultGraph;
        /// <summary>
        /// Insertion order decides the result: both search methods take the first entry that
        /// matches.
        /// </summary>
        private List<UnitConversion> conversions;

        public UnitConversionGraph()
        {
            conversions = new List<UnitConversion>();
        }

        public static UnitConversionGraph Default
        {
            get
            {
                // Built lazily on first read; the check and assignment are not locked.
                if (defaultGraph == null)
                {
                    defaultGraph = CreateDefaultUnitConversionGraph();
                }

                return defaultGraph;
            }

            set
            {
                // Assigning null makes the next read of Default build a fresh built-in graph.
                defaultGraph = value;
            }
        }

        private static UnitConversionGraph CreateDefaultUnitConversionGraph()
        {
            // Each base unit maps to itself so a unit can be converted to its own base directly.
            return new UnitConversionGraph()
            {
                new UnitConversion(EngineeringUnit.Kelvin),
                new UnitConversion(EngineeringUnit.DegreeCelsius, EngineeringUnit.Kelvin, 1, 273.15),
                new UnitConversion(EngineeringUnit.DegreeFahrenheit, EngineeringUnit.Kelvin,  5.0/9.0, 255.37222222222223),
                new UnitConversion(EngineeringUnit.Pascal),
                new UnitConversion(EngineeringUnit.Hectopascal, EngineeringUnit.Pascal, 100),
                new UnitConversion(EngineeringUnit.Kilopascal, EngineeringUnit.Pascal,  1000),
                new UnitConversion(EngineeringUnit.Millibar, EngineeringUnit.Pascal, 100),
                new UnitConversion(EngineeringUnit.Bar, EngineeringUnit.Pascal, 100000),
                new UnitConversion(EngineeringUnit.Psi, EngineeringUnit.Pascal, 6894.757280343134),
                new UnitConversion(EngineeringUnit.InchesOfWaterAt4C, EngineeringUnit.Pascal, 249.088917),
                new UnitConversion(EngineeringUnit.FeetOfWaterAt4C, EngineeringUnit.Pascal, 2989.067004),
                new UnitConversion(EngineeringUnit.InchesOfMercury, EngineeringUnit.Pascal, 3386.388333333),
                new UnitConversion(EngineeringUnit.MilimetersOfMercury, EngineeringUnit.Pascal, 133.32236836846923),    //keep these to a lower precision for eq
                new UnitConversion(EngineeringUnit.Torr, EngineeringUnit.Pascal, 133.32236836846923),
                new UnitConversion(EngineeringUnit.Kilogram),
                new UnitConversion(EngineeringUnit.Gram, EngineeringUnit.Kilogram, 0.001),
                new UnitConversion(EngineeringUnit.MetricTonne, EngineeringUnit.Kilogram, 1000),
                new UnitConversion(EngineeringUnit.Newton, EngineeringUnit.Kilogram, 0.10197162099998805),
                new UnitConversion(EngineeringUnit.Kilonewton, EngineeringUnit.Kilogram, 101.97162099998805),
                new UnitConversion(EngineeringUnit.Pound, EngineeringUnit.Kilogram, 0.453592),
                new UnitConversion(EngineeringUnit.Ounce, EngineeringUnit.Kilogram, 0.0283495),
                new UnitConversion(EngineeringUnit.NewtonMeter),
                new UnitConversion(EngineeringUnit.OunceInch, EngineeringUnit.NewtonMeter, 0.00706155183333),
                new UnitConversion(EngineeringUnit.PoundInch, EngineeringUnit.NewtonMeter, 0.112984829333),
            };
        }

        /// <summary>
        /// Looks for a direct entry first, then for a base unit reachable from both units, and
        /// joins the two entries with Chain.
        /// </summary>
        public UnitConversion FindConversion(EngineeringUnit startUnit, EngineeringUnit goalUnit)
        {
            // This is a deferred query, so each of the calls below that use it scans the list
            // again.
            var conversionsWithStart = conversions.Where((UnitConversion uc) => { return uc.StartUnit == startUnit; });
            var direct = conversionsWithStart.FirstOrDefault((UnitConversion uc) => { return uc.GoalUnit == goalUnit; });

            if(direct != null)
            {
                return direct; //straightward
            }

            // Holds the entries starting at goalUnit, because the route runs start to base and
            // then back from goal's base. For example, Bar to Psi uses Bar to Pascal (100000) and
            // Psi to Pascal (6894.757...), which Chain joins into factor about 14.5038 with offset
            // 0.
            var conversionsWithGoal = conversions.Where((UnitConversion uc) => { return uc.StartUnit == goalUnit; });

            // This finds one-hop routes only. Units with different bases, or units linked only
            // through several entries, get no result. Pascal to Bar works because the Pascal
            // self-entry meets Bar's entry at Pascal, giving factor 1/100000.
            var mutualUnits = conversionsWithStart.Select((UnitConversion uc) => { return uc.GoalUnit; })
                                    .Intersect(conversionsWithGoal.Select((UnitConversion uc) => { return uc.GoalUnit; }));
            
            // When several bases are shared, Intersect keeps the order of the start unit's
            // entries, so the earliest of them is used.
            EngineeringUnit baseUnit = mutualUnits.FirstOrDefault();
            // A default enum value counts as "no base found", so a unit whose value is the enum
            // default can never serve as a shared base.
            if(baseUnit == default(EngineeringUnit))
            {
                throw new ArgumentException("Unable to find conversion chain from " + startUnit + " to " + goalUnit, "goalUnits");
            }

            // Both First calls find a match because baseUnit was taken from both sets. The joined
            // conversion is not stored, so repeating a query repeats the search.
            direct = conversionsWithStart.First((UnitConversion mc) => { return mc.GoalUnit == baseUnit; })
                        .Chain(conversionsWithGoal.First((UnitConversion mc) => { return mc.GoalUnit == baseUnit; }));

            return direct;
        }

        /// <summary>
        /// Same search as FindConversion, but returns false instead of throwing when no route
        /// exists.
        /// </summary>
        public bool TryFindConversion(EngineeringUnit startUnit, EngineeringUnit goalUnit, out UnitConversion conversion)
        {
            // Repeats FindConversion's steps line for line, so any change to the search rule has
            // to be made in both methods.
            var conversionsWithStart = conversions.Where((UnitConversion uc) => { return uc.StartUnit == startUnit; });
            conversion = conversionsWithStart.FirstOrDefault((UnitConversion uc) => { return uc.GoalUnit == goalUnit; });

            if (conversion != null)
            {
                return true; //straightward
            }

            var conversionsWithGoal = conversions.Where((UnitConversion uc) => { return uc.StartUnit == goalUnit; });

            var mutualUnits = conversionsWithStart.Select((UnitConversion uc) => { return uc.GoalUnit; })
                                    .Intersect(conversionsWithGoal.Select((UnitConversion uc) => { return uc.GoalUnit; }));

            EngineeringUnit baseUnit = mutualUnits.FirstOrDefault();
            if (baseUnit == default(EngineeringUnit))
            {
                // The out value is still null here, because the direct lookup above found nothing.
                return false;
            }

            // Chain's shared-goal case inverts the second entry, giving start to goal.
            conversion = conversionsWithStart.First((UnitConversion mc) => { return mc.GoalUnit == baseUnit; })
                        .Chain(conversionsWithGoal.First((UnitConversion mc) => { return mc.GoalUnit == baseUnit; }));

            return true;
        }

        /// <summary>
        /// The collection initializer in CreateDefaultUnitConversionGraph calls this. No duplicate
        /// check is made, so a later entry with the same start and goal is hidden by the earlier
        /// one.
        /// </summary>
        public void Add(UnitConversion item)
        {
            conversions.Add(item);
        }

        public void Clear()
        {
            conversions.Clear();
        }

        /// <summary>
        /// UnitConversion does not override Equals, so this and Remove match only the same
        /// instance, not an equal-valued copy.
        /// </summary>
        public bool Contains(UnitConversion item)
        {
            return conversions.Contains(item);
        }

        public void CopyTo(UnitConversion[] array, int arrayIndex)
        {
            conversions.CopyTo(array, arrayIndex);
        }

        public bool Remove(UnitConversion item)
        {
            return conversions.Remove(item);
        }

        public int Count { get { return conversions.Count; } }
        /// <summary>
        /// Returns false, so even the shared Default graph can be edited in place, which affects
        /// all of its users.
        /// </summary>
        public bool IsReadOnly { get { return false; } }

        /// <summary>
        /// Hands out the list's own enumerator, so adding or removing entries during enumeration
        /// makes the next step of the enumeration throw.
        /// </summary>
        public IEnumerator<UnitConversion> GetEnumerator()
        {
            return conversions.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return conversions.GetEnumerator();
        }
    }
}
