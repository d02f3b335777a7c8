/*
 * Declares a four-value enum; Default comes first, so it is the zero value.
 */
using WindowsControlLibrary;
using DatabaseLibrary;

namespace UpdateLibrary
{
    public enum Row_Format { Default, Compressed, Dynamic, Fixed };
}
