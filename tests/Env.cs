using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace Tests
{
    // Where the build and the run state of the tests are, and how a program of the build is run
    // as a process, as its user starts it.
    static class Env
    {
        public static readonly string Bin = Path.GetDirectoryName(typeof(Env).Assembly.Location);
        public static readonly string State = Environment.GetEnvironmentVariable("GMP_STATE");

        public static string Run(string program, string arguments, IDictionary<string, string> environment = null)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Path.Combine(Bin, program) + "\" " + arguments);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            info.WorkingDirectory = Path.GetTempPath();
            if (environment != null)
            {
                foreach (KeyValuePair<string, string> pair in environment)
                {
                    info.EnvironmentVariables[pair.Key] = pair.Value;
                }
            }
            using (Process process = Process.Start(info))
            {
                string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }
    }
}
