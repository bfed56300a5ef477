/*
 * Exception carrying a details string in a settable property; the base Exception message is left
 * at its default.
 */
using System;

namespace Docker.ApiServices.Notifications
{
    public class HyperVPreconditionException : Exception
    {
        public string Details { get; set; }

        public HyperVPreconditionException(string details)
        {
            Details = details;
        }
    }
}
