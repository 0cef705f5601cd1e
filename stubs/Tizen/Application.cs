/*
 * Stand-in for Tizen.Applications.Application, the running application's package information.
 * The application is the running program: its resource folder is res/ beside it, and its
 * manifest declares no metadata.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Tizen.Applications
{
    public class Application
    {
        public static Application Current { get; } = new Application();

        public ApplicationInfo ApplicationInfo { get; } = new ApplicationInfo();

        public AppDirectoryInfo DirectoryInfo { get; } = new AppDirectoryInfo();
    }

    public class ApplicationInfo
    {
        public IDictionary<string, string> Metadata { get; } = new Dictionary<string, string>();
    }

    public class AppDirectoryInfo
    {
        public string Resource => Path.Combine(AppContext.BaseDirectory, "res") + "/";
    }
}
