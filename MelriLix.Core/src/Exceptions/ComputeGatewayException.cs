using System;

namespace MelriLix.Core.Exceptions
{
    /// <summary>
    /// Exception domaine pour les erreurs de la passerelle de calcul serveur.
    /// </summary>
    [Serializable]
    public class ComputeGatewayException : Exception
    {
        /// <summary>
        /// The message is passed to the base exception unchanged.
        /// </summary>
        public ComputeGatewayException(string message) : base(message)
        {
        }

        /// <summary>
        /// The inner exception keeps the underlying transport or server error for diagnostics.
        /// </summary>
        public ComputeGatewayException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
