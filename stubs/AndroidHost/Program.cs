// Stands in for the Android device: plays the launcher for the app assembly (Phx42.Droid beside
// this program, or the path given) and runs the text screen on standard input.
using System;
using System.IO;
using System.Reflection;
using Headless;

namespace AndroidHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var path = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "Phx42.Droid.dll");
            Launcher.Start(Assembly.LoadFrom(Path.GetFullPath(path)));
            Console.WriteLine("commands: " + TextScreen.Commands);
            Console.Write(TextScreen.Do("wait ==="));
            string line;
            while (!TextScreen.HasQuit && UiThread.Crash == null && (line = Console.ReadLine()) != null)
            {
                if (Console.IsInputRedirected) Console.WriteLine("> " + line);
                Console.Write(TextScreen.Do(line));
            }
            return UiThread.Crash == null ? 0 : 1;
        }
    }
}
