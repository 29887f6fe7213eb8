// Stand-in for Arduino CLI, which can't be downloaded here: only the calls that Backend makes, each working on the
// folders that ARDUINO_DIRECTORIES_DATA and ARDUINO_DIRECTORIES_USER name; compile hands the build to Debian's
// arduino-builder and AVR core. stubs/build compiles it into bin/arduino-cli.zip, which ARDUINO_CLI_URL points at.
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

static class ArduinoCli
{
    static int Main(string[] a)
    {
        string data = Environment.GetEnvironmentVariable("ARDUINO_DIRECTORIES_DATA"), libraries = Path.Combine(Environment.GetEnvironmentVariable("ARDUINO_DIRECTORIES_USER"), "libraries");
        string command = string.Join(" ", a, 0, Math.Min(2, a.Length)), arg = a.Length > 2 ? a[2] : "";
        if (command == "core update-index")
        {
            Directory.CreateDirectory(data);
            // Only prints one line per index URL, where real Arduino CLI downloads each index.
            foreach (var url in ("https://downloads.arduino.cc/packages/package_index.json " + Environment.GetEnvironmentVariable("ARDUINO_BOARD_MANAGER_ADDITIONAL_URLS")).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)) Console.WriteLine("Downloading index: " + url);
            return 0;
        }
        var platform = Regex.Match(arg, "^([^:@/]+):([^:@/]+)(?:@([^/]+)|:[^:/]+)$");
        if (command == "core install" && platform.Groups[3].Success)
        {
            // Only creates the empty version folder; real Arduino CLI downloads and unpacks the
            // platform there.
            Directory.CreateDirectory(Path.Combine(data, "packages", platform.Groups[1].Value, "hardware", platform.Groups[2].Value, platform.Groups[3].Value));
            Console.WriteLine("Platform " + arg + " installed"); return 0;
        }
        if (command == "lib install" && arg != "")
        {
            // Writes a placeholder library.properties instead of downloading the library as
            // Arduino CLI does.
            Directory.CreateDirectory(Path.Combine(libraries, arg)); File.WriteAllText(Path.Combine(libraries, arg, "library.properties"), "name=" + arg + "\nversion=1.0.0\n");
            Console.WriteLine("Installed " + arg); return 0;
        }
        // compile --fqbn P:A:B --output-dir OUT SKETCHDIR, as Backend calls it.
        if (command == "compile --fqbn" && a.Length == 6 && !platform.Groups[3].Success && platform.Success)
        {
            if (!Directory.Exists(Path.Combine(data, "packages", platform.Groups[1].Value, "hardware", platform.Groups[2].Value))) { Console.Error.WriteLine("Error: platform " + platform.Groups[1].Value + ":" + platform.Groups[2].Value + " is not installed"); return 1; }
            string name = Path.GetFileName(a[5].TrimEnd('/')), build = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()), tools = Path.Combine(build, "tools");
            Directory.CreateDirectory(tools); Directory.CreateDirectory(libraries);
            try
            {
                var builder = Process.Start(new ProcessStartInfo("arduino-builder", "-hardware /usr/share/arduino/hardware -hardware /usr/share/arduino-builder -tools \"" + tools + "\" -libraries \"" + libraries +
                    "\" -prefs compiler.cpp.extra_flags=-DDECIMAL_DIG=17 -fqbn " + arg + " -build-path \"" + build + "\" \"" + Path.Combine(a[5], name + ".ino") + "\"") { UseShellExecute = false });
                builder.WaitForExit();
                foreach (var f in Directory.GetFiles(build, name + ".ino.*")) File.Copy(f, Path.Combine(a[4], Path.GetFileName(f)), true);
                return builder.ExitCode;
            }
            finally { Directory.Delete(build, true); }
        }
        Console.Error.WriteLine("Error: invalid arguments: " + string.Join(" ", a)); return 1;
    }
}
