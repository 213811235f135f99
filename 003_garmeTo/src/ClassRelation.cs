/*
 * Describes a relation from an object to a sub-object whose property points back to it, built from
 * that property's row. getSelektion turns the relation into an SQL condition for the children of
 * one parent ID, and getRecord packs it into a plain record.
 */
namespace garmeTo
{
    public class ClassRelation
    {
        public ClassObject actObject;
        public string actID;
        public bool actEchteRelation;
        public ClassObject actSubObject;
        public ClassProperty actNachProperty;
        public string actName;
        public string actRelationSelection;
        public int actPriority;

        public ClassRelation(ClassObject objekt, ClassDbRecord propRecord, ClassObject subObject)
        {
            actObject = objekt;
            // Joining the property ID and sub-object ID keeps IDs distinct when one property links
            // several sub-objects.
            actID = ModulDatentypen.nzStr(propRecord.getValue("system_id")) + "/" + subObject.actID;
            actEchteRelation = ModulDatentypen.nzBool(propRecord.getValue("istEchteRelation"));
            actRelationSelection = ModulDatentypen.nzStr(propRecord.getValue("relation_selection"));
            actPriority = ModulDatentypen.nzInt(propRecord.getValue("relationPriority"));
            actSubObject = subObject;
            // The back-pointing property is looked up on the sub-object by its bound_on name.
            actNachProperty = subObject.findProperty(ModulDatentypen.nzStr(propRecord.getValue("bound_on")), true);
            actName = actSubObject.actName;
            // Relations that are not real ones get the property name added, e.g. "Orders" becomes
            // "Orders - Customer".
            if (!actEchteRelation)
                actName = actName + " - " + actNachProperty.actName;
        }

        /// <summary>
        /// Appends "column='ID'" with AND to any stored relation selection, using the back-pointing
        /// property's column.
        /// </summary>
        public string getSelektion(string IDVater)
        {
            return ModulDatenbank.appendBedingung(actRelationSelection, actNachProperty.actDbSource + "=" + ModulDatenbank.sqlStringKonstEx(IDVater, "'", false, false), "AND");
        }

        public ClassDbRecord getRecord()
        {
            ClassDbRecord record = new ClassDbRecord();
            record.setValue("idsubobject", actSubObject.actID);
            record.setValue("tablename", actSubObject.actDbSource);
            record.setValue("relationfield", actNachProperty.actDbSource);
            record.setValue("name", actName);
            record.setValue("echterelation", actEchteRelation);
            record.setValue("relation_selection", actRelationSelection);
            record.setValue("priority", actPriority);
            return record;
        }
    }
}
