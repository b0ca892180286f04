using System;

namespace RalnoVio
{
    /// <summary>
    /// A failure whose message is meant for the user, in Persian.
    /// </summary>
    internal sealed class AIException : Exception
    {
        public AIException(string message) : base(message)
        {
        }
    }
}
