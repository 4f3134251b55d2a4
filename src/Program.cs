/*
 * Turns a pipe-delimited list of frame records, as printed by ffprobe, into an edit decision list
 * with one cut per timestamp found. Main first reads the whole input, turning each line into
 * key/value pairs and each pkt_pts_time value into a TimeCode. It then writes a title header and
 * one EditDecision per timecode, each spanning from the previous timecode (zero for the first) to
 * the current one. EditDecision.ToString lays out the event line and its clip-name line, and
 * TimeCode.ToString supplies the HH:MM:SS:FF fields.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace EDLGenerator
{
    class Program
    {
        /// <summary>
        /// Each field is padded to two digits, so 1 h 2 m 5 s frame 12 prints as 01:02:05:12;
        /// Framerate is stored but not used when formatting.
        /// </summary>
        public class TimeCode
        {
            public int Hour;
            public int Minute;
            public int Second;
            public int FrameOfSecond;
            public double Framerate;

            public TimeCode(int hour, int minute, int second, int frameOfSecond, double framerate)
            {
                Hour = hour;
                Minute = minute;
                Second = second;
                FrameOfSecond = frameOfSecond;
                Framerate = framerate;
            }

            public override string ToString()
            {
                return string.Format("{0:00}:{1:00}:{2:00}:{3:00}", Hour, Minute, Second, FrameOfSecond);
            }
        }

        public class EditDecision
        {
            public enum EditChannel { Video, Audio, VideoAudio }
            public enum EditType { Cut, Dissolve, Wipe }

            public int Number;
            public string ReelName;
            public EditChannel Channel;
            public EditType Type;
            public int TransitionDurationInFrames;
            public TimeCode SourceIn;
            public TimeCode SourceOut;
            public TimeCode RecordIn;
            public TimeCode RecordOut;
            public string Clipname;

            public override string ToString()
            {
                // Number is zero-padded to three digits, reel and type are left-aligned in four
                // columns and the channel right-aligned in four; "###" prints nothing for 0, so a
                // cut's duration becomes three spaces, giving "001  AY       B  C
                // 00:00:00:00 ..." with a trailing space.
                var edLine = string.Format("{0:000}  {1,-4}  {2,4}  {3,-4} {4,3} {5} {6} {7} {8} ",
                    Number, ReelName, GetStringForChannel(Channel), GetStringForType(Type), 
                        TransitionDurationInFrames.ToString("###"), SourceIn, SourceOut, RecordIn, RecordOut);
                var clipnameLine = "* FROM CLIP NAME: " + Clipname;
                // The separator is Environment.NewLine, so line endings follow the platform.
                return edLine + Environment.NewLine + clipnameLine;
            }

            /// <summary>
            /// Wipe gets a fixed "W000"; a value outside the enum throws.
            /// </summary>
            private string GetStringForType(EditType type)
            {
                switch (type)
                {
                    case EditType.Cut:
                        return "C";
                    case EditType.Dissolve:
                        return "D";
                    case EditType.Wipe:
                        return "W000";
                    default:
                        throw new ArgumentOutOfRangeException("type");
                }
            }

            /// <summary>
            /// VideoAudio maps to "B"; a value outside the enum throws.
            /// </summary>
            private string GetStringForChannel(EditChannel channel)
            {
                switch (channel)
                {
                    case EditChannel.Video:
                        return "V";
                    case EditChannel.Audio:
                        return "A";
                    case EditChannel.VideoAudio:
                        return "B";
                    default:
                        throw new ArgumentOutOfRangeException("channel");
                }
            }
        }

        static void Main(string[] args)
        {
            // Without exactly four arguments, usage is printed and no file is read or written.
            if (args.Length != 4)
            {
                Console.WriteLine("Usage: EDLGenerator inputfile (csv from ffprobe) framerate moviefilename outputfile (edl)");
                Console.WriteLine(@"       Call ffprobe like so to get the scene information:");
                Console.WriteLine(@"       ffprobe -show_frames -of compact=p=0 -f lavfi ""movie=MOVIEFILENAME,select=gt(scene\,.4)"" > yourcsvfile.csv");
                return;
            }

            // Invariant culture makes "23.976" parse the same in every locale.
            var framerate = double.Parse(args[1], CultureInfo.InvariantCulture);
            var timecodes = new List<TimeCode>();
            using (var sr = new StreamReader(args[0]))
            {
                var line = sr.ReadLine();
                // n counts input lines from 1 so errors can name the line.
                var n = 1;
                while (line != null)
                {
                    // A failure anywhere in a line is caught below and only that line is skipped;
                    // an empty line also fails, since its single piece has no '='.
                    try
                    {
                        var dict = new Dictionary<string, string>();
                        foreach (var val in line.Split('|'))
                        {
                            var keyAndValue = val.Split('=');
                            // Only the text between the first and second '=' is kept as the value,
                            // and Add throws if a key repeats within the line.
                            dict.Add(keyAndValue[0], keyAndValue[1]);
                        }

                        // Lines without pkt_pts_time are dropped silently, so timecodes keeps the
                        // input order of the lines that have it.
                        if (dict.ContainsKey("pkt_pts_time"))
                        {
                            // The frame value below is truncated rather than rounded, so 0.99 s at
                            // 24 fps gives frame 23.
                            var ptsTime = double.Parse(dict["pkt_pts_time"], CultureInfo.InvariantCulture);

                            // If 23.98, convert to ticks correctly.
                            if (framerate < 24.0 && framerate >= 23.9)
                                ptsTime = ptsTime / 24.0 * 23.976;

                            // Each value is split into whole hours, minutes and seconds, and the
                            // fractional second is scaled by the rounded framerate (24 at 23.98) to
                            // get the frame. For example, at 24 fps 3725.5 s becomes 01:02:05:12.
                            timecodes.Add(new TimeCode(
                                (int)Math.Floor(ptsTime / 3600.0), // hours
                                (int)Math.Floor((ptsTime % 3600.0) / 60.0), // minutes
                                (int)Math.Floor(ptsTime % 60), // seconds
                                (int)((ptsTime - Math.Floor(ptsTime)) * Math.Round(framerate)), // frames
                                framerate));
                        }
                    }
                    catch (Exception e)
                    {
                        // The whole exception goes to standard error and reading continues.
                        Console.Error.WriteLine("Error when trying to parse line nr {0}: {1}", n, e);
                    }

                    // n advances even after a failed line, keeping reported numbers aligned with
                    // the file.
                    line = sr.ReadLine();
                    n++;
                }
            }

            // false overwrites any existing file; with ASCII encoding, non-ASCII characters in the
            // title or clip name are written as '?'.
            using (var sw = new StreamWriter(args[3], false, Encoding.ASCII))
            {
                sw.WriteLine("TITLE: {0}", args[2]);
                sw.WriteLine();
                
                // The first event starts at 00:00:00:00.
                var lastTimecode = new TimeCode(0, 0, 0, 0, framerate);
                var n = 1;
                foreach (var timecode in timecodes)
                {
                    var ed = new EditDecision();
                    // n is read and then incremented, so the reel test sees the next value: event
                    // 1 gets AY, event 2 AX, alternating from there.
                    ed.Number = n++;
                    ed.ReelName = (n % 2 == 0) ? "AY" : "AX";
                    ed.Channel = EditDecision.EditChannel.VideoAudio;
                    ed.Type = EditDecision.EditType.Cut;
                    ed.TransitionDurationInFrames = 0;
                    // Source and record ranges are the same, so each span lands on the record
                    // timeline at its original movie time.
                    ed.SourceIn = lastTimecode;
                    ed.SourceOut = timecode;
                    ed.RecordIn = lastTimecode;
                    ed.RecordOut = timecode;
                    ed.Clipname = args[2];
                    sw.WriteLine(ed.ToString());
                    sw.WriteLine();
                    // The current timecode becomes the next event's in-point.
                    lastTimecode = timecode;
                }
            }
        }
    }
}
