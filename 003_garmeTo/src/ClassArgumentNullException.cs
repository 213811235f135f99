/*
 * An argument-null exception whose message names the missing value by a user-facing label, which
 * is also kept in actUserFriendlyName.
 */
using System;

namespace garmeTo
{
    public class ClassArgumentNullException : ArgumentNullException
    {
        public String actUserFriendlyName;
        public ClassArgumentNullException() : base() { }

        public ClassArgumentNullException(string paramName, string userFriendlyName)
            : base(paramName, "Für '" + userFriendlyName + "' wurde kein Wert angegeben.")
        {
            actUserFriendlyName = userFriendlyName;
        }
    }
}
