/*
 * Three-level logging contract; only Error also takes the exception behind the message.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using Newtonsoft.Json;

namespace MelriLix.Core.Updates
{
    public interface ILoggerLite
    {
        void Info(string message);
        void Warning(string message);
        void Error(string message, Exception ex);
    }
}
