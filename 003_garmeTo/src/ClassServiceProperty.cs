/*
 * Wraps one service setting. Get and Set read and write it as a system preference through the
 * owning ClassServiceEinstellungen, and Set records a change and raises Geändert. A property built
 * with abhängigVon listens to that other property's Geändert and copies its value, optionally
 * converted, into itself.
 */
#region

using System;
using garmeTo;

#endregion

namespace garmeTo
{
    public class ClassServiceProperty
    {
        private ClassServiceEinstellungen serviceEinstellungen;

        public string name;
        public string IDPreference;

        public object defaultWert;
        public ModulDatentypen.dbFeldTyp datentyp;
        public ServiceNeustartLevel neustartLevel;

        public bool sichtbarInGui;
        public bool kennwortFeld;

        private ClassServiceProperty abhängigVon;
        private Converter<object, object> abhängigVonConverter;

        public ClassServiceProperty(ClassServiceEinstellungen serviceEinstellungen, string name, string IDPreference,
            ModulDatentypen.dbFeldTyp datentyp, object defaultWert = null
            , ServiceNeustartLevel neustartLevel = ServiceNeustartLevel.KeinNeustart, bool sichtbarInGui = true, bool kennwortFeld = false
            , ClassServiceProperty abhängigVon = null, Converter<object, object> abhängigVonConverter = null)
        {
            this.serviceEinstellungen = serviceEinstellungen;

            this.name = name;
            this.IDPreference = IDPreference;
            this.defaultWert = defaultWert;
            this.datentyp = datentyp;

            this.neustartLevel = neustartLevel;

            this.sichtbarInGui = sichtbarInGui;
            this.kennwortFeld = kennwortFeld;

            // The subscription is made once here and never removed, so the dependency lasts as
            // long as both objects.
            if (abhängigVon != null)
                abhängigVon.Geändert += abhängigVon_Geändert;

            this.abhängigVon = abhängigVon;
            this.abhängigVonConverter = abhängigVonConverter;
        }

        public bool geändert { get; private set; }

        public delegate void PropertyChangedHandler();

        public event PropertyChangedHandler Geändert;

        public object Get()
        {
            // defaultWert is handed to the store together with the id and the system preference
            // type.
            return serviceEinstellungen.actPreferences.getPreference("", "", IDPreference,
                ClassPreferences.typPreference.system, defaultWert, false);
        }

        public void Set(object value)
        {
            // geändert and Geändert follow only when setPreference returns true. A false return
            // leaves both untouched.
            if (serviceEinstellungen.actPreferences.setPreference("", "", IDPreference,
                ClassPreferences.typPreference.system, value, datentyp))
            {
                geändert = true;
                Geändert?.Invoke();
            }
        }

        public void resetÄnderungsStatus()
        {
            geändert = false;
        }

        private void abhängigVon_Geändert()
        {
            // Reads the source property's current value; a converter such as o => 0 replaces it.
            // Set may then raise this property's own Geändert, so chains of dependencies
            // propagate.
            var value = abhängigVon.Get();
            if (abhängigVonConverter != null)
                value = abhängigVonConverter(value);

            Set(value);
        }
    }
}
