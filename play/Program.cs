// The host's part: set the platform and the prefs file, create the start object, run the console loop.
using System;
using System.IO;
using Moonmail2;
using UnityEngine;

static class Program
{
    static int Main(string[] args)
    {
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] != "--platform") continue;
            if (i + 1 >= args.Length || !Enum.TryParse(args[i + 1], true, out RuntimePlatform platform))
            {
                Console.Error.WriteLine("--platform needs a platform name, such as LinuxPlayer, tvOS or IPhonePlayer.");
                return 2;
            }
            Player.SetPlatform(platform);
        }
        Player.PrefsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "moonmail2", "prefs.json");
        new GameObject("Moonmail2").AddComponent<MM2Game>();
        Player.Run(Console.In, Console.Out);
        return 0;
    }
}
