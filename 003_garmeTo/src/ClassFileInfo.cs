/*
 * Holds a file's modification date, length, read-only flag, version and creation date.
 */
using System;

namespace garmeTo
{
    public class ClassFileInfo
    {
        public DateTime actÄnderungsDatum;
        public long actLänge;
        public bool actSchreibschutz;
        public string actVersion;
        public DateTime actErstellungsDatum;
    }
}
