/*
 * Thrown when the client is not logged in; Message adds a fixed prefix to the base message.
 */
using System;

namespace MelraZo.Client.Exceptions
{
    public class ClientNotLoggedInException : Exception
    {
        public ClientNotLoggedInException()
        {
        }

        public override string Message => "CortexClient is not logged in. " + base.Message;
    }
}
