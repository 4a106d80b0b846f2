/*
 * Comparer for effect rows that always places empty rows last. It orders the remaining rows by the
 * column values named in a sort description collection, applying each description in turn until
 * one separates the two rows.
 */
using System.Collections;
using System.ComponentModel;
using SYDALIX.Core;
using ObjectComponent = SYDALIX.Core.ObjectComponent;

namespace SYDALIX.EffectManageAppUI.Models
{
    public class EffectSorter : IComparer
    {
        private readonly SortDescriptionCollection descriptions;

        public EffectSorter(SortDescriptionCollection descriptions)
        {
            this.descriptions = descriptions;
        }

        public SortDescriptionCollection Descriptions
        {
            get { return descriptions; }
        }

        public int Compare(object x, object y)
        {
            // Both arguments must be EffectRows, because the casts are used without a null check.
            var effectX = x as ObjectComponent.EffectRows;
            var effectY = y as ObjectComponent.EffectRows;
            var cellsX = effectX.ColumnCellPair;
            var cellsY = effectY.ColumnCellPair;

            if (IsLastEffect(effectX) && IsLastEffect(effectY))
                return 0;
            if (IsLastEffect(effectX))
                return 1;
            if (IsLastEffect(effectY))
                return -1;

            // Example: with descriptions Name ascending then Type descending, rows with equal Name
            // values are ordered by Type, and a positive Type comparison becomes negative.
            // Descriptions with no property name are skipped.
            foreach (SortDescription description in descriptions)
            {
                if (string.IsNullOrEmpty(description.PropertyName))
                    continue;

                var valueX = cellsX[description.PropertyName];
                var valueY = cellsY[description.PropertyName];
                var result = valueX.CompareTo(valueY);
                if (result != 0)
                    return description.Direction == ListSortDirection.Ascending ? result : -result;
            }
            return 0;
        }

        private static bool IsLastEffect(ObjectComponent.EffectRows effect)
        {
            return effect.IsEmpty;
        }
    }
}
