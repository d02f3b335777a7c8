/*
 * Rebuilds FieldDef objects during deserialization by writing each stored entry into the field of
 * the same name through reflection. The field list is read once and each name found is cached in a
 * hashtable, so later objects skip the linear search. When Version is 0, exactly nine stored
 * members are expected and Collation is reset to an empty string after the copy.
 */
using System;
using System.Runtime.Serialization;
using System.Reflection;
using System.Collections;

namespace UpdateLibrary
{
    public class FieldDef_Surrogate : ISerializationSurrogate
    {
        internal int Version;
        private FieldInfo[] a_fi;
        private Hashtable ht;
        private FieldDef fd;

        public void GetObjectData(object obj, SerializationInfo info, StreamingContext context)
        {
         
        }
    
        public object SetObjectData(object obj, SerializationInfo info, StreamingContext context, ISurrogateSelector selector)
        {
            fd = obj as FieldDef;

            // Public and non-public instance fields are both included, so the readonly Name can be
            // set as well.
            if (a_fi == null)
                a_fi = typeof(FieldDef).GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (ht == null)
                ht = new Hashtable(a_fi.Length);

            // A Version 0 stream must carry exactly nine members; any other count is refused
            // before any field is written.
            if (Version == 0 && info.MemberCount != 9)
                throw new SerializationException("FieldDef V0: 9 Member erwartet und " + info.MemberCount.ToString() + " Member übergeben.");

            FieldInfo fi;
            foreach (SerializationEntry se in info)
            {
                if (ht.ContainsKey(se.Name))
                    fi = (FieldInfo)ht[se.Name];
                else
                {
                    fi = null;
                    for (int i = 0; i < a_fi.Length; i++)
                    {
                        if (string.CompareOrdinal(se.Name, a_fi[i].Name) == 0)
                        {
                            ht.Add(se.Name, a_fi[i]);
                            fi = a_fi[i];
                            break;
                        }
                    }
                    // An entry whose name matches no FieldDef field stops the whole object with an
                    // exception instead of being skipped.
                    if (fi == null)
                        throw new SerializationException("FieldDef V0: der Member '" + se.Name + "' ist nicht vorhanden.");
                }
                
                fi.SetValue(fd, se.Value);
            }

            // Clears Collation after the copy, so a value left over from construction or the
            // stream never stays on a Version 0 object.
            if (Version == 0)
                fd.Collation = "";

            return null;
        } 
    }
}
