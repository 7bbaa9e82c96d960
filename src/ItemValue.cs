/*
 * Holds one selectable item: its name, current value, hint, type and candidate value list, plus
 * internal table and field mapping that callers outside the assembly cannot see.
 */
using System.Collections.Generic;

namespace Galrarix.Api
{
    public class ItemValue
    {
        public ItemValue()
        {
            Values = new List<string>();
        }

        /// <summary>
        /// Seeds Values with just the given value, at capacity one, so the list starts with exactly
        /// that single entry.
        /// </summary>
        public ItemValue(string defaultValue)
        {
            Values = new List<string>(1)
            {
                defaultValue
            };
        }

        public string Name { get; set; } = "";

        public string Value { get; set; } = "";

        public string Hint { get; set; } = "";

        /// <summary>
        /// Stays Disabled until a caller assigns another type.
        /// </summary>
        public ItemType Type { get; set; } = ItemType.Disabled;

        public bool IsLectotype { get; set; } = false;

        /// <summary>
        /// Set when nothing narrowed the item's value list, so other items skip it as a filter.
        /// </summary>
        internal bool IsWholeValue { get; set; } = false;

        public int ID { get; set; }

        public List<string> Values { get; set; }

        #region For System Internal


        /// <summary>
        /// Table and Field are never set in this class; another part of the assembly fills them.
        /// </summary>
        internal string Table { get; set; }

        internal string Field { get; set; }

        internal bool IsPublic { get; set; }

        internal bool IsPrice { get; set; }

        #endregion
    }
}
