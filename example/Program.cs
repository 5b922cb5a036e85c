using System;
using System.IO;
using System.Threading;
using Vlc.DotNet.Core;

// A host's part: plays a media file to its end with frames going to memory, then writes the last
// frame as a binary PPM and prints the output's size and the number of frames.
class Program
{
    static int Main(string[] args)
    {
        if (args.Length != 2)
        {
            Console.Error.WriteLine("usage: mono Example.exe MEDIA OUTPUT_FOLDER");
            return 2;
        }
        DirectoryInfo output = Directory.CreateDirectory(args[1]);
        var firstFrame = new ManualResetEvent(false);
        var ended = new ManualResetEvent(false);
        int frames = 0;

        // The folder of libVLC is not needed where the system's own libVLC is used.
        var player = new VlcMediaPlayerWraper(null, 1280, 720);
        player.FrameChanged = (width, height, size, buffer) => { frames++; firstFrame.Set(); };
        player.RegisterPlayingEvent((s, e) => Console.WriteLine("playing"));
        player.RegisterSnapshotTakenEvent((s, e) => Console.WriteLine("snapshot: " + e.Value));
        player.RegisterEndReachedEvent((s, e) => ended.Set());
        player.RegisterEncounteredErrorEvent((s, e) => { Console.WriteLine("error"); ended.Set(); });
        player.SetMedia(new FileInfo(args[0]));
        player.Play();

        // A snapshot needs a picture on screen, so it is taken while the media plays.
        if (WaitHandle.WaitAny(new WaitHandle[] { firstFrame, ended }) == 0)
            player.TakeSnapshot(new FileInfo(Path.Combine(output.FullName, "snapshot.png")));
        ended.WaitOne();

        Console.WriteLine("output: {0}x{1}, {2} frames", player.Width, player.Height, frames);
        byte[] frame = player.CurrentFrame;
        if (frame != null)
        {
            string ppm = Path.Combine(output.FullName, "frame.ppm");
            using (var stream = File.Create(ppm))
            {
                byte[] header = System.Text.Encoding.ASCII.GetBytes(string.Format("P6\n{0} {1}\n255\n", player.Width, player.Height));
                stream.Write(header, 0, header.Length);
                stream.Write(frame, 0, frame.Length);
            }
            Console.WriteLine("last frame: " + ppm);
        }
        player.Dispose();
        return 0;
    }
}
