/*
 * Shared helpers: a process-wide logger factory writing Debug and above to the console,
 * message-queue name settings, a trimmed case-insensitive string comparison, random bytes from a
 * cryptographic generator, and loading and saving objects as XML files. Program disposes
 * LoggerFactory at process exit, so loggers made from it last until then.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Xml.Serialization;
using Microsoft.Extensions.Logging;

namespace PELDEBEX.Utils.Common
{
    public static class AppLogger
    {
        /// <summary>
        /// With the minimum at Debug, LogDebug calls such as the one in ContextFilter are written.
        /// </summary>
        public static readonly ILoggerFactory LoggerFactory = new LoggerFactory().AddConsole(LogLevel.Debug);

        public static ILogger CreateLogger(Type type)
        {
            return LoggerFactory.CreateLogger(type);
        }
    }

    public interface IMonitor
    {
        void Start();
        void Stop();
    }

    /// <summary>
    /// Names of the message queues, set once they are known to exist.
    /// </summary>
    public static class Constants
    {
        public static string ToClientMsmqName { get; set; }
        public static string ToMessageServerMsmqName { get; set; }
        public static string ToEmailGatewayServerMsmqName { get; set; }
        public static string ToAppTcpMsmqName { get; set; }
        public static string ToAppHttpMsmqName { get; set; }
        public static string FailedToAppMsmqName { get; set; }
        public static string FailedToClientMsmqName { get; set; }
        public static string NormalMsmqName { get; set; }
    }

    public static class StringUtils
    {
        public static bool EqualsInvariant(string a, string b)
        {
            // Both sides are trimmed and compared ignoring case: " Abc " and "aBC" are equal, two
            // nulls are equal, and null against "" is not.
            return string.Equals(a?.Trim(), b?.Trim(), StringComparison.InvariantCultureIgnoreCase);
        }
    }

    public class FastRandom
    {
        private readonly RandomNumberGenerator _generator = RandomNumberGenerator.Create();

        public void NextBytes(byte[] buffer)
        {
            // Fills the whole buffer from RandomNumberGenerator.
            _generator.GetBytes(buffer);
        }
    }

    public static class XmlDataClass
    {
        public static T FromXmlFile<T>(this string file)
        {
            using var stream = File.OpenRead(file);
            // A missing file throws FileNotFoundException; XML that does not fit T makes
            // Deserialize throw InvalidOperationException.
            return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
        }

        public static void ToXmlFile<T>(this T data, string file)
        {
            // File.Create empties an existing file first, so if Serialize fails the file is left
            // partly written or empty.
            using var stream = File.Create(file);
            new XmlSerializer(typeof(T)).Serialize(stream, data);
        }
    }
}
