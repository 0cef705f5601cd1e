/*
 * Stand-in for Tizen.System.Information, the platform's system information keys. The values are
 * the user's setting: a text file named by the TIZEN_SYSTEM_INFO environment variable, one
 * "key=value" a line. A key that is not there, or no file, gives false.
 */
using System;
using System.IO;

namespace Tizen.System
{
    public static class Information
    {
        public static bool TryGetValue<T>(string key, out T value)
        {
            value = default;
            var path = Environment.GetEnvironmentVariable("TIZEN_SYSTEM_INFO");
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                return false;
            foreach (var line in File.ReadAllLines(path))
            {
                var pair = line.Split('=', 2);
                if (pair.Length == 2 && pair[0].Trim() == key)
                {
                    value = (T) Convert.ChangeType(pair[1].Trim(), typeof(T));
                    return true;
                }
            }
            return false;
        }
    }
}
