/*
 * Runs the player wrapper against the system's libVLC, using media files written on the fly to the
 * temp folder, and checks frame sizes, pixel content, state, timing, seeking, snapshots, filter
 * lists and event unregistration. Each test makes and disposes its own player. The player's events
 * arrive on libVLC's threads, so the tests wait on reset events, each with a ten-second timeout,
 * rather than sleeping.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Vlc.DotNet.Core;
using Vlc.DotNet.Core.Interops.Signatures;
using Xunit;

public class VlcMediaPlayerWraperTests
{
    private const int Timeout = 10000;

    // A YUV4MPEG2 video of one colour at 25 frames a second.
    private static FileInfo WriteVideo(int width, int height, int frames, byte y, byte u, byte v)
    {
        var file = new FileInfo(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".y4m"));
        // A 4:2:0 frame is a full Y plane followed by U and V planes of a quarter of its size
        // each. For example, 128 by 64 gives 8192 Y bytes, U up to byte 10240, and V up to byte
        // 12288.
        var frame = new byte[width * height * 3 / 2];
        for (int i = 0; i < frame.Length; i++)
            frame[i] = i < width * height ? y : i < width * height * 5 / 4 ? u : v;
        using (var stream = file.Create())
        {
            // At 25 frames a second, 50 frames last 2000 ms, which is the length that the pause
            // test expects.
            byte[] header = Encoding.ASCII.GetBytes(string.Format("YUV4MPEG2 W{0} H{1} F25:1 Ip A1:1 C420\n", width, height));
            stream.Write(header, 0, header.Length);
            for (int n = 0; n < frames; n++)
            {
                stream.Write(Encoding.ASCII.GetBytes("FRAME\n"), 0, 6);
                stream.Write(frame, 0, frame.Length);
            }
        }
        return file;
    }

    // One second of 8 kHz 16-bit mono silence.
    private static FileInfo WriteSound()
    {
        var file = new FileInfo(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".wav"));
        using (var writer = new BinaryWriter(file.Create()))
        {
            writer.Write(Encoding.ASCII.GetBytes("RIFF"));
            // The RIFF size counts everything after this field: 4 bytes of WAVE, a 24-byte format
            // chunk, the 8-byte data header, and the 16000 data bytes.
            writer.Write(36 + 16000);
            writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            writer.Write(16);
            writer.Write((short)1);
            writer.Write((short)1);
            writer.Write(8000);
            // The byte rate is 8000 samples times 2 bytes times 1 channel, and the next field is 2
            // bytes a sample frame, so 16000 zero bytes last one second.
            writer.Write(16000);
            writer.Write((short)2);
            writer.Write((short)16);
            writer.Write(Encoding.ASCII.GetBytes("data"));
            writer.Write(16000);
            writer.Write(new byte[16000]);
        }
        return file;
    }

    private static void PlayToEnd(VlcMediaPlayerWraper player, FileInfo media)
    {
        var ended = new ManualResetEventSlim();
        player.RegisterEndReachedEvent((s, e) => ended.Set());
        player.SetMedia(media);
        player.Play();
        Assert.True(ended.Wait(Timeout));
        // Stopped after the end, so the caller's assertions run with no more frames arriving.
        player.Stop();
    }

    [Fact]
    public void FramesComeAsRv24CappedToMaxWidthWithTheRatioKept()
    {
        var player = new VlcMediaPlayerWraper(null, 64);
        int width = 0, height = 0, size = 0;
        byte[] last = null;
        player.FrameChanged = (w, h, s, buffer) => { width = w; height = h; size = s; last = buffer; };
        // Before anything plays, no frame exists yet.
        Assert.Null(player.CurrentFrame);

        PlayToEnd(player, WriteVideo(128, 64, 10, 81, 90, 240));

        // The 128 by 64 source is halved to fit the 64-pixel width: 64 by 32 at 3 bytes a pixel
        // gives 6144 bytes.
        Assert.Equal(new[] { 64, 32, 64 * 32 * 3 }, new[] { width, height, size });
        // The callback and CurrentFrame share one array, so the last frame seen is the same
        // object.
        Assert.Same(last, player.CurrentFrame);
        for (int i = 0; i < size; i += 3)
            Assert.True(last[i] > 200 && last[i + 1] < 60 && last[i + 2] < 60, "red expected at byte " + i);
        player.Dispose();
    }

    [Fact]
    public void PortraitFramesAreCappedToMaxHeightWithTheRatioKept()
    {
        var player = new VlcMediaPlayerWraper(null, 64, 32);
        int width = 0, height = 0;
        player.FrameChanged = (w, h, s, buffer) => { width = w; height = h; };

        PlayToEnd(player, WriteVideo(32, 64, 10, 128, 128, 128));

        // The 32 by 64 portrait source is limited by the 32-pixel height, so its width halves to
        // 16 and the 1:2 ratio stays.
        Assert.Equal(new[] { 16, 32 }, new[] { width, height });
        player.Dispose();
    }

    [Fact]
    public void FixedTextureSizeSetBeforePlayIsKept()
    {
        var player = new VlcMediaPlayerWraper(null);
        int width = 0, height = 0;
        player.FrameChanged = (w, h, s, buffer) => { width = w; height = h; };
        player.SetFixedTextureSize(40, 30);

        PlayToEnd(player, WriteVideo(128, 64, 10, 128, 128, 128));

        // The fixed size wins over the source's 2:1 shape, even though 40 by 30 changes the ratio.
        Assert.Equal(new[] { 40, 30 }, new[] { width, height });
        player.Dispose();
    }

    [Fact]
    public void MediaWithNoVideoGetsTheDefaultOutput()
    {
        var player = new VlcMediaPlayerWraper(null);
        var playing = new ManualResetEventSlim();
        player.RegisterPlayingEvent((s, e) => playing.Set());
        player.SetMedia(WriteSound());
        player.Play();
        Assert.True(playing.Wait(Timeout));
        // Sound alone has no video size to fit, so the output takes the default size and still
        // gets a renderer.
        Assert.Equal(new[] { 2048, 1024 }, new[] { player.Width, player.Height });
        Assert.NotNull(player.MemoryRenderer);
        player.Dispose();
    }

    [Fact]
    public void PlayPauseAndStopReportTimeAndState()
    {
        var player = new VlcMediaPlayerWraper(null);
        var moved = new ManualResetEventSlim();
        var paused = new ManualResetEventSlim();
        player.RegisterTimeChangedEvent((s, e) => { if (e.Value > 0) moved.Set(); });
        player.RegisterPausedEvent((s, e) => paused.Set());
        player.SetMedia(WriteVideo(64, 32, 50, 128, 128, 128));
        player.Play();
        Assert.True(moved.Wait(Timeout));
        Assert.True(player.IsPlaying());

        player.Pause();
        Assert.True(paused.Wait(Timeout));
        Assert.Equal(MediaStates.Paused, player.State);
        // 50 frames at 25 a second give 2000 ms. The position must match time over length to one
        // decimal place.
        Assert.Equal(2000, player.Length);
        Assert.InRange(player.Time, 1, 1999);
        Assert.Equal(player.Time / 2000f, player.Position, 1);

        player.Stop();
        Assert.Equal(MediaStates.Stopped, player.State);
        player.Dispose();
    }

    [Fact]
    public void StreamThatCanPauseButNotSeekIsNotSeekable()
    {
        // Served over HTTP with no length or ranges, the sound can be paused but not sought.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        // Port 0 lets the system pick a free port, which the media address then reads from
        // LocalEndpoint.
        listener.Start();
        byte[] sound = File.ReadAllBytes(WriteSound().FullName);
        new Thread(() =>
        {
            using (var client = listener.AcceptTcpClient())
            {
                var stream = client.GetStream();
                // Serves exactly one request. The request bytes are read and dropped, and then the
                // reply is sent with only a status line.
                stream.Read(new byte[4096], 0, 4096);
                byte[] header = Encoding.ASCII.GetBytes("HTTP/1.0 200 OK\r\n\r\n");
                stream.Write(header, 0, header.Length);
                stream.Write(sound, 0, sound.Length);
            }
        }).Start();
        var player = new VlcMediaPlayerWraper(null);
        var playing = new ManualResetEventSlim();
        player.RegisterPlayingEvent((s, e) => playing.Set());
        player.SetMedia(new Uri("http://" + listener.LocalEndpoint + "/"));
        player.Play();
        Assert.True(playing.Wait(Timeout));

        Assert.True(player.IsPausable());
        Assert.False(player.IsSeekable);
        player.Dispose();
        listener.Stop();
    }

    [Fact]
    public void SnapshotIsWrittenAndReported()
    {
        var player = new VlcMediaPlayerWraper(null);
        var framed = new ManualResetEventSlim();
        var taken = new ManualResetEventSlim();
        string reported = null;
        player.FrameChanged = (w, h, s, buffer) => framed.Set();
        player.RegisterSnapshotTakenEvent((s, e) => { reported = e.Value; taken.Set(); });
        player.SetMedia(WriteVideo(64, 32, 50, 128, 128, 128));
        player.Play();
        // A snapshot needs a picture, so the test waits for the first frame before it asks for
        // one.
        Assert.True(framed.Wait(Timeout));

        var file = new FileInfo(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".png"));
        player.TakeSnapshot(file);
        Assert.True(taken.Wait(Timeout));
        // The reported name is the full path that was requested.
        Assert.Equal(file.FullName, reported);
        Assert.True(File.Exists(file.FullName));
        player.Dispose();
    }

    [Fact]
    public void FilterListsNameTheirOwnKind()
    {
        var player = new VlcMediaPlayerWraper(null);
        // Each list must contain a module of its own kind, so it relies on the system's libVLC
        // having the invert and equalizer modules.
        Assert.Contains(player.GetVideoFilters(), filter => filter.Name == "invert");
        Assert.Contains(player.GetAudioFilters(), filter => filter.Name == "equalizer");
        player.Dispose();
    }

    [Fact]
    public void UnregisteredHandlerIsNoLongerCalled()
    {
        var player = new VlcMediaPlayerWraper(null);
        int once = 0, always = 0;
        EventHandler<VlcMediaPlayerTimeChangedEventArgs> handler = null;
        // This handler removes itself during its first call, so it counts once while the other
        // handler keeps counting until the end.
        handler = (s, e) => { once++; player.UnregisterTimeChangedEvent(handler); };
        player.RegisterTimeChangedEvent(handler);
        player.RegisterTimeChangedEvent((s, e) => always++);

        PlayToEnd(player, WriteVideo(64, 32, 50, 128, 128, 128));

        Assert.Equal(1, once);
        Assert.True(always > 1);
        player.Dispose();
    }
}
