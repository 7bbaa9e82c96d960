/*
 * Wraps a settable string list that starts empty, not null, until reassigned.
 */
using System.Collections.Generic;

namespace Galrarix.Api
{
    public class FixedTableRow
    {
        public List<string> Value { get; set; } = new List<string>();
    }
}
