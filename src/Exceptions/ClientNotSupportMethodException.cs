/*
 * A plain exception that carries only the message the caller passes in.
 */
using System;

namespace MelraZo.Client.Exceptions
{
    public class ClientNotSupportMethodException : Exception
    {
        public ClientNotSupportMethodException(string msg) : base(msg)
        { }
    }
}
