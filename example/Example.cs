/*
 * Runs the library once from the command line. It loads or creates a config, appends the named
 * users, saves it, sets the language and string resources, prints the users, whether the config
 * verifies and the JSON fetched from the URL, and then logs, decrypts the log and alerts.
 */
using System;
using System.Resources;
using braronix;
using Newtonsoft.Json.Linq;

namespace Example
{
    // Example.exe URL [USER ...]: a client program's use of the library, in its working folder
    class Example
    {
        static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("usage: Example.exe URL [USER ...]");
                return;
            }
            // LoadConfig gives null when there is no readable config. A fresh config needs Init so
            // that Verify can succeed on this computer.
            Config conf = Common.LoadConfig();
            if (conf == null)
            {
                conf = new Config();
                conf.Init();
            }
            for (int i = 1; i < args.Length; i++)
            {
                // Users are appended on every run, so naming the same user twice gives duplicates.
                conf.Users.Add(new UserAccount("", args[i], "", "", false, false));
            }
            Common.SaveConfig(conf);
            Lang.SetLang(conf.Language);
            Lang.SetResource(new ResourceManager("Example.Strings", typeof(Example).Assembly));

            foreach (UserAccount user in conf.Users)
            {
                Console.WriteLine("user: " + user.UserName);
            }
            bool verified = conf.Verify();
            Console.WriteLine("verified: " + verified);
            JObject json = Common.GetJson(args[0]);
            Console.WriteLine(json != null ? json.ToString() : "no JSON from " + args[0]);

            Common.LogWrite("example: " + conf.Users.Count + " users, verified " + verified + ", JSON " + (json != null));
            Common.LogDecrypt();
            Common.Alert(verified ? "ConfigVerified" : "ConfigNotVerified");
        }
    }
}
