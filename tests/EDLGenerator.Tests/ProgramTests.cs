/*
 * Runs the EDLGenerator program in-process and checks the EDL text it writes from an ffprobe scene
 * list. Run loads the assembly, calls its entry point and captures the console output. Convert
 * feeds four arguments through Run: input file, frame rate, clip name and output file. Frame and
 * Edit build the input lines and the expected EDL blocks that the tests compare against.
 */
using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace EDLGenerator.Tests
{
    public class ProgramTests
    {
        // Starts the program's entry point with the given arguments, as `dotnet EDLGenerator.dll`
        // does, and returns what it printed on standard output and standard error.
        private static (string Out, string Error) Run(params string[] args)
        {
            var stdout = new StringWriter();
            var stderr = new StringWriter();
            // Console is process-wide, so the previous writers are kept and restored in the
            // finally block even if the entry point throws.
            var oldOut = Console.Out;
            var oldError = Console.Error;
            Console.SetOut(stdout);
            Console.SetError(stderr);
            try
            {
                // The whole string array is wrapped as the single argument of Main(string[]).
                Assembly.Load("EDLGenerator").EntryPoint.Invoke(null, new object[] { args });
            }
            finally
            {
                Console.SetOut(oldOut);
                Console.SetError(oldError);
            }
            return (stdout.ToString(), stderr.ToString());
        }

        // Writes the lines as ffprobe's scene list, converts it and returns the EDL and standard error.
        private static (string Edl, string Error) Convert(string framerate, params string[] lines)
        {
            var input = Path.GetTempFileName();
            // The output path is derived from the temp input path, so each call writes its own
            // EDL.
            var output = input + ".edl";
            File.WriteAllLines(input, lines);
            var (_, error) = Run(input, framerate, "movie.mp4", output);
            // ReadAllText throws if the program wrote no output file.
            return (File.ReadAllText(output), error);
        }

        // One frame in ffprobe's compact format.
        private static string Frame(string time)
        {
            return "media_type=video|stream_index=0|key_frame=0|pkt_pts_time=" + time + "|pict_type=P";
        }

        private static string Edit(string number, string reel, string from, string to)
        {
            return number + "  " + reel + "       B  C        " + from + " " + to + " " + from + " " + to + " " +
                Environment.NewLine + "* FROM CLIP NAME: movie.mp4" + Environment.NewLine + Environment.NewLine;
        }

        [Fact]
        public void OtherNumberOfArgumentsPrintsUsageAndWritesNothing()
        {
            var input = Path.GetTempFileName();
            File.WriteAllLines(input, new[] { Frame("2.5") });
            var output = input + ".edl";

            // Five arguments instead of the expected four.
            var (stdout, _) = Run(input, "24", "movie.mp4", output, "extra");

            Assert.StartsWith("Usage: EDLGenerator inputfile", stdout);
            Assert.False(File.Exists(output));
        }

        [Fact]
        public void ConvertsScenesToContiguousCuts()
        {
            // At 24 fps, 2.5 s gives 00:00:02:12 and 3725.25 s gives 01:02:05:06. Each cut starts
            // where the previous one ended, and the reels alternate AY, AX, AY.
            var (edl, error) = Convert("24", Frame("2.5"), Frame("3725.25"), Frame("3726.75"));

            Assert.Equal("TITLE: movie.mp4" + Environment.NewLine + Environment.NewLine +
                Edit("001", "AY", "00:00:00:00", "00:00:02:12") +
                Edit("002", "AX", "00:00:02:12", "01:02:05:06") +
                Edit("003", "AY", "01:02:05:06", "01:02:06:18"), edl);
            Assert.Equal("", error);
        }

        /// <summary>
        /// The expected values match counting frames at the given rate. For example, 41 × 23.976 ≈
        /// 983 frames, which is 40 s 23 f, and 3.96 × 25 = 99 frames, which is 3 s 24 f.
        /// </summary>
        [Theory]
        [InlineData("23.976", "41.000000", "00:00:40:23")]
        [InlineData("25", "3.960000", "00:00:03:24")]
        public void FramerateSetsTimecode(string framerate, string time, string timecode)
        {
            var (edl, _) = Convert(framerate, Frame(time));

            Assert.Contains("00:00:00:00 " + timecode + " ", edl);
        }

        [Fact]
        public void ReportsUnparsableLineAndIgnoresLineWithoutTime()
        {
            var (edl, error) = Convert("24", Frame("1.5"), "not a frame", "media_type=audio|pkt_pts=1000", Frame("2.5"));

            Assert.StartsWith("Error when trying to parse line nr 2:", error);
            Assert.Equal("TITLE: movie.mp4" + Environment.NewLine + Environment.NewLine +
                Edit("001", "AY", "00:00:00:00", "00:00:01:12") +
                Edit("002", "AX", "00:00:01:12", "00:00:02:12"), edl);
        }
    }
}
