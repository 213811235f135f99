/*
 * An ArgumentNullException whose message names the value by a user-facing label. The same label is
 * kept in a public field for callers.
 */
using System;

namespace garmeTo
{
    public class ClassArgumentNullException : ArgumentNullException
    {
        public String actUserFriendlyName;
        public ClassArgumentNullException() : base() { }

        public ClassArgumentNullException(string paramName, string userfriendyName)
            : base(paramName, "Für '" + userfriendyName + "' wurde kein Wert angegeben.")
        {
            actUserFriendlyName = userfriendyName;
        }
    }
}
