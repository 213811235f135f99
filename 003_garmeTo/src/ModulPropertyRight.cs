/*
 * Works out a user's read or write right on one property of an object. It walks the user's group
 * tree, merging every matching rule with updateRecht, then, for users with actbrimeVex set, merges
 * the right from ModulRechtebrimeVex. The result starts as standard and stays standard when no
 * rule applies.
 */
using System.Collections.Generic;

namespace garmeTo
{
    public static class ModulPropertyRight
    {
        public static ClassRight.typRecht getPropertyRight(ClassUser benutzer, ClassObject def, ClassProperty property, ClassRight.typRechteTyp rechtAuswahl)
        {
            ClassRight.typRecht recht = ClassRight.typRecht.standard;
            // The user itself is passed as the starting group, so its own rules are checked before
            // those of its sub-groups.
            doGetPropertyRight(benutzer,benutzer, def, property, rechtAuswahl, ref recht);
            if (recht == ClassRight.typRecht.verboten) return recht;
            if (benutzer.actbrimeVex)
            {
                ClassRight aBRecht = ModulRechtebrimeVex.doGetEigenschaftRecht(benutzer, def, property.actID);
                recht = ModulRight.updateRecht(recht, aBRecht.getRecht(rechtAuswahl));
            }

            return recht;
        }


        private static void doGetPropertyRight(ClassUser benutzer, ClassGroup group, ClassObject objekt, ClassProperty property, ClassRight.typRechteTyp rechtAuswahl, ref ClassRight.typRecht recht)
        {
            string IDCompare;
            switch (rechtAuswahl)
            {
                case ClassRight.typRechteTyp.read:
                    IDCompare = property.actGroupRead;
                    break;
                case ClassRight.typRechteTyp.write:
                    IDCompare = property.actGroupWrite;
                    break;
                // Any selector other than read or write, such as delete, is denied outright.
                default:
                    recht = ClassRight.typRecht.verboten;
                    return;
            }

            //prüfen, ob Gruppe gleich der Gruppe der Eigenschaft ist
            if (!string.IsNullOrEmpty(IDCompare) && group.actID == IDCompare)
            {
                recht = ModulRight.updateRecht(recht, ClassRight.typRecht.erlaubt);
            }



            foreach (ClassPropertyRight right in group.getPropertyRights())
            {
                // Rules flagged actbrimeVex are skipped in this walk.
                if (!right.actbrimeVex)
                {
                    // A rule applies when both its object and its property match, either by "*" or
                    // by overlapping object and equal property ID.
                    if (right.actIDObjekt == "*" || ModulObject.habenSchnittmenge(right.actObject, objekt))
                    {
                        if (right.actIDProperty == "*" || right.actIDProperty == property.actID)
                        {
                            recht = ModulRight.updateRecht(recht, right.actRecht.getRecht(rechtAuswahl));
                            // Since verboten can no longer change, the walk stops at the first
                            // one, here and after each sub-group.
                            if (recht == ClassRight.typRecht.verboten)
                            {
                                return;
                            }
                        }
                    }
                }
            }

            // Sub-groups are visited depth first with the same recht, so a grant in one group and
            // a ban in another give verboten.
            foreach (KeyValuePair<string, ClassGroup> unterGroup in group.getGroups())
            {
                doGetPropertyRight(benutzer,unterGroup.Value,objekt,property,rechtAuswahl,ref recht);
                if (recht == ClassRight.typRecht.verboten)
                {
                    return;
                }
            }
        }
    }
}
