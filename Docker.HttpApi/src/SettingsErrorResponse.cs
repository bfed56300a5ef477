/*
 * Error payload for settings failures. Error is fixed at true, and Type tells whether the cause
 * was unknown, a mount, validation or locked changes.
 */
using Docker.ApiServices.Services.Resources;
using System;

namespace Docker.HttpApi
{
    public class SettingsErrorResponse
    {
        public bool Error => true;
        public ErrorType Type { get; set; }

        public string Reason { get; set; }
        public string Details { get; set; }

        public string Url { get; set; }
        public LockSettingsResource Settings { get; set; }

        public enum ErrorType
        {
            Unknown,
            Mount,
            Validation,

            LockedChanges
        }


    }
}
