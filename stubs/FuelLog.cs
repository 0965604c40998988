// Stand-in for the host's Amazon.Fuel.Common.Logging.FuelLog: writes one line a call to the
// console. The host itself is not here.
using System;

namespace Amazon.Fuel.Common.Logging {
    public static class FuelLog {
        public static void Debug(string message) {
            Write("DEBUG", message);
        }

        public static void Info(string message) {
            Write("INFO", message);
        }

        public static void Warn(string message) {
            Write("WARN", message);
        }

        public static void Warn(string message, object data) {
            Write("WARN", $"{message} {data}");
        }

        private static void Write(string level, string message) {
            Console.WriteLine($"[{level}] {message}");
        }
    }
}
