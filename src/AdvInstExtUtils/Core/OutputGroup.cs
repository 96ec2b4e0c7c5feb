/*
 * Holds one output group's name and its file list, and identity is the name alone: files never
 * take part in equality or hashing. == and != compare names exactly, while Equals and GetHashCode
 * ignore case. As a result, two groups whose names differ only in case are Equals but not ==.
 */
using System;
using System.Collections.Generic;

namespace Selbedex.AdvInstExtUtils.Core 
{
    /// <summary>
    /// Holds information about a VS output group
    /// </summary>
    public sealed class OutputGroup
    {
        /// <summary>
        /// The unique name of the output group
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// All the files of the outputgroup
        /// </summary>
        public List<string> Files { get; private set; }

        /// <summary>
        /// An empty name is rejected too, still with ArgumentNullException, so Name starts
        /// non-empty. Files starts as an empty list whose reference outside code cannot replace.
        /// </summary>
        public OutputGroup(string aOutputGroupName)
        {
            if (string.IsNullOrEmpty(aOutputGroupName))
            {
                throw new ArgumentNullException("aOutputGroupName");
            }

            Name  = aOutputGroupName;
            Files = new List<string>();
        }

        public static bool operator ==(OutputGroup aLeft, OutputGroup aRight)
        {
            if (ReferenceEquals(aLeft, aRight))
                return true;

            if (ReferenceEquals(null, aLeft) || ReferenceEquals(null, aRight))
                return false;

            return aLeft.Name == aRight.Name;
        }

        public static bool operator !=(OutputGroup aLeft, OutputGroup aRight)
        {
            if (ReferenceEquals(aLeft, aRight))
                return false;

            // null == aLeft goes through the overloaded ==, and its ReferenceEquals checks settle
            // the result without recursion.
            if ((null == aLeft) || (null == aRight))
                return true;

            return aLeft.Name != aRight.Name;
        }

        public override bool Equals(object obj)
        {
            if(obj == null)
            {
                return false;
            }

            if(this.GetType() != obj.GetType())
            {
                return false;
            }
            
            OutputGroup other = (OutputGroup)obj;

            // Case-insensitive, and GetHashCode hashes the name the same way.
            return string.Compare(Name, other.Name, true) == 0;
        }

        public override int GetHashCode()
        {
            return StringComparer.CurrentCultureIgnoreCase.GetHashCode(Name);
        }
    }
}
