// Stand-in for the VallaLio.Seed framework (not to be had): its log, written to the console.
using System;
using System.Collections.Generic;
using System.Linq;

namespace VallaLio.Seed.Logging
{
    public static class Logg
    {
        public record Process(string Name, DateTimeOffset Started);

        public static Process BeginProcess(string name, Dictionary<string, string> data = null)
        {
            var details = data == null ? "" : " " + String.Join(", ", data.Select(d => $"{d.Key}={d.Value}"));
            Info($"Begin {name}{details}");
            return new Process(name, DateTimeOffset.Now);
        }

        public static void EndProcess(Process process)
        {
            Info($"End {process.Name} ({(DateTimeOffset.Now - process.Started).TotalMilliseconds:0} ms)");
        }

        public static void Info(string message)
        {
            Console.WriteLine($"{DateTimeOffset.Now:O} {message}");
        }
    }
}
