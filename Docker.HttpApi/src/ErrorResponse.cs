/*
 * Plain error payload with a flag, an error type, a message and details.
 */
using Docker.Core;
using System;

namespace Docker.HttpApi
{
    public class ErrorResponse
    {
        public bool Error { get; set; }
        public string Type { get; set; }
        public string Message { get; set; }
        public string Details { get; set; }
    }
}
