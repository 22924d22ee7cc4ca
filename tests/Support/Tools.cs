using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace aTubeCatcher.Tests
{
    /// <summary>
    /// Debian's tools under the file names the program builds beside its exe, and media made with them.
    /// The program joins Windows paths such as Resource\ffmpeg\ffmpeg.dll to the exe's folder; on Linux
    /// that whole string is one file name, so a symlink of that name in the test's output folder works.
    /// </summary>
    static class Tools
    {
        const string Ffmpeg = "/usr/bin/ffmpeg";

        static readonly object gate = new object();

        /// <summary>Links a file of the program's name (Resource\...) in the output folder to target.</summary>
        public static void LinkResource(string programName, string target)
        {
            string link = Path.Combine(Path.GetDirectoryName(App.AppBaseDir()), programName);
            lock (gate)
            {
                if (new FileInfo(link).LinkTarget == target)
                    return;
                File.Delete(link);
                File.CreateSymbolicLink(link, target);
            }
        }

        public static void LinkFfmpeg() => LinkResource(@"Resource\ffmpeg\ffmpeg.dll", Ffmpeg);

        /// <summary>
        /// Debian's libpython3 as the embeddable Python the program loads, and Debian's yt_dlp package
        /// folder zipped as Resource\utils.dat, which the program puts first on sys.path.
        /// </summary>
        public static void LinkPythonAndYtDlp()
        {
            string libpython = Directory.GetDirectories("/usr/lib")
                .SelectMany(dir => Directory.GetFiles(dir, "libpython3.*.so.1.0"))
                .OrderBy(file => file).Last();
            LinkResource(@"Resource\python-3.13.1-embed-amd64\python313.dll", libpython);
            string utils = Path.Combine(Path.GetDirectoryName(App.AppBaseDir()), @"Resource\utils.dat");
            lock (gate)
            {
                if (!File.Exists(utils))
                    ZipFile.CreateFromDirectory("/usr/lib/python3/dist-packages/yt_dlp", utils, CompressionLevel.Fastest, includeBaseDirectory: true);
            }
        }

        /// <summary>Runs Debian's ffmpeg with the arguments and fails when it does.</summary>
        public static void MakeMedia(string arguments)
        {
            var info = new ProcessStartInfo(Ffmpeg, "-hide_banner -loglevel error -y " + arguments)
            {
                RedirectStandardError = true,
                UseShellExecute = false
            };
            using Process p = Process.Start(info);
            string error = p.StandardError.ReadToEnd();
            p.WaitForExit();
            if (p.ExitCode != 0)
                throw new InvalidOperationException("ffmpeg " + arguments + ": " + error);
        }

        static readonly string root = Path.Combine(Path.GetTempPath(), "atc-tests-" + Environment.ProcessId);

        static Tools()
        {
            AppDomain.CurrentDomain.ProcessExit += (s, e) =>
            {
                try { Directory.Delete(root, true); } catch (Exception) { }
            };
        }

        /// <summary>Width, height and duration (s) of the first video stream, as ffprobe reads them.</summary>
        public static (int Width, int Height, double Seconds) Probe(string file)
        {
            var info = new ProcessStartInfo("/usr/bin/ffprobe", $"-v error -select_streams v:0 -show_entries stream=width,height:format=duration -of default=nw=1 \"{file}\"")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false
            };
            using Process p = Process.Start(info);
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            string Value(string key) => System.Text.RegularExpressions.Regex.Match(output, key + "=([0-9.]+)").Groups[1].Value;
            return (int.Parse("0" + Value("width")), int.Parse("0" + Value("height")),
                double.Parse("0" + Value("duration"), System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>A fresh folder under this run's temp folder, which goes when the run ends.</summary>
        public static string NewFolder()
        {
            string dir = Path.Combine(root, Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
