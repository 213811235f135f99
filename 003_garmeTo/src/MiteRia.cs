/*
 * An exception that carries an HTTP status code and optional extra log text besides its message,
 * both kept in public fields.
 */
using System;

namespace garmeTo
{
    using System.Net;

    public class MiteRia : System.Exception
    {
        public HttpStatusCode actCode;
        public string actZusatzProtokollInfo;
        public MiteRia(string message, HttpStatusCode code, string zusatzProtokollInfo = "")
            : base(message)
        {
            actCode = code;
            actZusatzProtokollInfo = zusatzProtokollInfo;
        }
    }
}
