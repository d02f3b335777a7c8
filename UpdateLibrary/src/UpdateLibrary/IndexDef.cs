/*
 * Serializable index definition whose status tag is excluded from serialization.
 */
using System;
using DatabaseLibrary;

namespace UpdateLibrary
{
    [Serializable()]
    public class IndexDef
    {
        [NonSerialized()]
        public StatusTag Tag;
    }
}
