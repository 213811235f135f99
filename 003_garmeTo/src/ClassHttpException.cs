/*
 * Exception carrying an HTTP status code and an optional extra string alongside its message, both
 * kept in public fields set by the constructor.
 */
using System;

namespace garmeTo
{
    using System.Net;

    public class ClassHttpException : System.Exception
    {
        public HttpStatusCode actCode;
        public string actZusatzProtokollInfo;
        /// <summary>
        /// Without a zusatzProtokollInfo argument, actZusatzProtokollInfo is set to an empty string
        /// rather than null.
        /// </summary>
        public ClassHttpException(string message, HttpStatusCode code, string zusatzProtokollInfo = "")
            : base(message)
        {
            actCode = code;
            actZusatzProtokollInfo = zusatzProtokollInfo;
        }
    }
}
