using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;


namespace garmeTo
{
    /// <summary>
    /// Serialisierbare Liste von Datensätzen bzw. Objekten.
    /// </summary>
    [CollectionDataContract]
    public class ClassDbRecordList : List<ClassDbRecord>
    {
        /// <summary>
        /// Liefert den entsprechenden Datensatz anhand des Datensatzindex zurück.
        /// </summary>
        /// <param name="nr">Index des angeforderten Datensatzes (von 0 - Count-1)</param>
        /// <returns>Liefert den angeforderten Datensatz zurück, falls der er im Wertebereich liegt, ansonsten null.</returns>
        public ClassDbRecord getRecord(int nr)
        {
            // Out-of-range indexes return null instead of throwing.
            if (nr < 0 || nr >= this.Count)
                return null;
            else
                return this[nr];
        }
    }

}
