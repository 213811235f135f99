/*
 * Wraps one property definition record. The constructor reads the name, binding, format, data
 * types, read and write groups and the flags, and derives defaults for the user data type and for
 * indexing. It then writes the normalised values back into the same record. copy makes a detached
 * duplicate with its own copy of that record.
 */
using System;

namespace garmeTo
{
    public class ClassProperty
    {
        public ClassObject actObject;
        public ClassDbRecord actRecord;
        public string actID;
        public string actDbSource;
        public string actName;
        public string actFormat;
        public string actIdSubObject;
        public string actObjektFeld;
        public bool actShowInInfo;
        public bool actShowInList;
        public bool actHideInForm;
        public bool actIstIndiziert;
        public bool actHideRelation;
        public int actFeldlänge;
        public ModulDatentypen.dbFeldTyp actDatatypeDb;
        public ModulDatentypen.dbFeldTyp actDatatypeUser;
        public string actIdAutoValue;
        public string actGroupRead;
        public string actGroupWrite;
        public typAbgleichFeld actTypAbgleichFeld;
        public bool actIsRTF = false;

        /// <summary>
        /// Used only by copy, which fills every field through an object initializer.
        /// </summary>
        public ClassProperty()
        { }

        public ClassProperty(ClassObject objekt, ClassDbRecord record)
        {
            actObject = objekt;
            actRecord = record;

            actID = ModulDatentypen.nzStr(record.getValue("system_id"));
            actName = ModulDatentypen.nzStr(record.getValue("name"));
            actIdSubObject = ModulDatentypen.nzStr(record.getValue("idSub_Object"));
            actObjektFeld = ModulDatentypen.nzStr(record.getValue("objektFeld"));
            actShowInInfo = ModulDatentypen.nzBool(record.getValue("show_in_brief_info"));
            actHideRelation = ModulDatentypen.nzBool(record.getValue("hide_relation"));
            // bound_on and format are lowercased here, so the later checks for "image", "rtf" and
            // "password" match regardless of case.
            actDbSource = ModulDatentypen.nzStr(record.getValue("bound_on")).ToLower();
            actFeldlänge = ModulDatentypen.nzInt(record.getValue("field_size"));
            actGroupRead = ModulDatentypen.nzStr(record.getValue("groupRead"));
            actGroupWrite = ModulDatentypen.nzStr(record.getValue("groupWrite"));
            actIdAutoValue = ModulDatentypen.nzStr(record.getValue("id_auto_value"));
            actFormat = ModulDatentypen.nzStr(record.getValue("format")).ToLower();

            actDatatypeDb = (ModulDatentypen.dbFeldTyp)ModulDatentypen.nzInt(record.getValue("datatype_database"));
            actDatatypeUser = (ModulDatentypen.dbFeldTyp)ModulDatentypen.nzInt(record.getValue("datatype_user"));
            // The enum values are stored as integers. When no user type is set, the user type
            // falls back to the database type.
            if (actDatatypeUser == ModulDatentypen.dbFeldTyp.typUnbekannt)
                actDatatypeUser = actDatatypeDb;

            actShowInList = ModulDatentypen.nzBool(record.getValue("showInList"));
            actHideInForm = ModulDatentypen.nzBool(record.getValue("hideInForm"));
            actIstIndiziert = ModulDatentypen.nzBool(record.getValue("istIndiziert"));
            // A property not marked as indexed still becomes indexed if it links a sub-object or
            // an object field, unless the relation is hidden or the format is "image". Example:
            // idSub_Object set, hide_relation false, format "text" gives true; the same with
            // format "image" stays false.
            if (!actIstIndiziert)
            {
                if (!string.IsNullOrEmpty(actIdSubObject) || !string.IsNullOrEmpty(actObjektFeld))
                {
                    if (!actHideRelation && actFormat != "image")
	                    actIstIndiziert = true;
                }
            }
            actTypAbgleichFeld = (typAbgleichFeld)ModulDatentypen.nzInt(actRecord.getValue("is_compare_field"));
            // An RTF property is treated as HTML from here on, with actIsRTF recording where it
            // came from.
            if (actFormat == "rtf")
            {
                actFormat = "html";
                actIsRTF = true;
            }

            // The normalised values are written back into the passed record. Afterwards that
            // record shows the lowercased bound_on and format, "html" instead of "rtf", and the
            // defaulted user type.
            record.setValue("datatype_database", actDatatypeDb);
            record.setValue("datatype_user", actDatatypeUser);

            record.setValue("bound_on", actDbSource);
            record.setValue("format", actFormat);
        }

        /// <summary>
        /// actObject is shared and actRecord is copied. Each field is listed by hand, so a new
        /// field must also be added here or copies will lose it.
        /// </summary>
        public ClassProperty copy()
        {
            return new ClassProperty()
            {
                actObject = actObject,
                actRecord = actRecord.copy(),
                actID = actID,
                actDbSource = actDbSource,
                actName = actName,
                actFormat = actFormat,
                actIdSubObject = actIdSubObject,
                actObjektFeld = actObjektFeld,
                actShowInInfo = actShowInInfo,
                actShowInList = actShowInList,
                actHideInForm = actHideInForm,
                actIstIndiziert = actIstIndiziert,
                actHideRelation = actHideRelation,
                actFeldlänge = actFeldlänge,
                actDatatypeDb = actDatatypeDb,
                actDatatypeUser = actDatatypeUser,
                actIdAutoValue = actIdAutoValue,
                actGroupRead = actGroupRead,
                actGroupWrite = actGroupWrite,
                actTypAbgleichFeld = actTypAbgleichFeld,
                actIsRTF = actIsRTF
            };
        }

        /// <summary>
        /// The format is already lowercased, so a stored "Password" also counts as encrypted.
        /// </summary>
        public bool istVerschlüsselt()
        {
            return actFormat == "password";
        }

        /// <summary>
        /// Read from is_compare_field as an integer in the constructor.
        /// </summary>
        public enum typAbgleichFeld
        {
            keinAbgleich = 0,
            immerAbgleichen = 1,
            abgleichenFallsAusgefüllt = 2
        }
    }
}
