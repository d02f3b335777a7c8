/*
 * Declares the stored shape of a sequence definition: name, table, increment, bounds, cache and
 * overrun flag, with the current value and OID kept out of serialization.
 */
using System;

namespace UpdateLibrary
{
    [Serializable]
    public class SequenceDef
    {
        public readonly string Name = "";

        private string Table;
        private long Increment;
        private long Minimum;
        private long Maximum;
        private long Cache;
        private bool Overrun;
        [NonSerialized]
        private long CurrValue;
        [NonSerialized]
        private int OID;

        public SequenceDef()
        {
        }
    }
}
