/*
 * Wraps a VlcMediaPlayer so that decoded video is delivered as raw frame bytes through a
 * MemoryRenderer instead of to a window. The wrapper subscribes to the player's Playing event in
 * its constructor. On the first Playing event it reads the media's video track size, clamps it to
 * the configured limits and builds a renderer that outputs RV24. SetFixedTextureSize can build
 * that renderer before playback instead. Each rendered frame reaches callers through FrameChanged,
 * and the latest frame can be read from CurrentFrame. Most other members pass playback control,
 * properties and event registration straight through to the wrapped player. PixelData and the
 * three Cdecl delegates describe unmanaged frame buffers and native video callbacks.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Vlc.DotNet.Core.Interops;
using System.Windows.Forms;
using Vlc.DotNet.Core;
using System.IO;
using Vlc.DotNet.Core.Interops.Signatures;
using System.Runtime.InteropServices;

namespace Vlc.DotNet.Core
{
    /// <summary>
    /// Owns a block of unmanaged memory of size bytes taken from MemoryHeap. Because this is a
    /// struct, every copy holds the same pointer, so Dispose must run on exactly one copy.
    /// </summary>
    internal struct PixelData : IDisposable
    {
        public unsafe byte* pPixelData;
        public int size;

        /// <summary>
        /// The buffer is allocated as soon as the struct is built, so every PixelData made through
        /// this constructor must later be disposed.
        /// </summary>
        public unsafe PixelData(int size)
        {
            this.size = size;
            pPixelData = (byte*)MemoryHeap.Alloc(size);
        }

        public unsafe void Dispose()
        {
            MemoryHeap.Free(pPixelData);
        }

        /// <summary>
        /// Equality compares the buffer length and the pointer address, not the bytes in the
        /// buffer. Two separate buffers with identical contents are therefore unequal.
        /// </summary>
        public static unsafe bool operator ==(PixelData pd1, PixelData pd2)
        {
            return (pd1.size == pd2.size && pd1.pPixelData == pd2.pPixelData);
        }

        public static bool operator !=(PixelData pd1, PixelData pd2)
        {
            return !(pd1 == pd2);
        }

        public unsafe override int GetHashCode()
        {
            // Mixes the size with the first byte stored at the pointer, so this may only be called
            // while the buffer is still allocated and size is at least one.
            return size.GetHashCode() ^ (*pPixelData).GetHashCode();
        }

        public override bool Equals(object obj)
        {
            // The cast unboxes obj, so obj must be a boxed PixelData: any other type throws
            // InvalidCastException and null throws NullReferenceException.
            return (this == (PixelData)obj);
        }
    }

    /// <summary>
    /// Cdecl lets an instance be marshalled as a native C function pointer. The shape matches
    /// libvlc's lock callback: it fills plane with buffer pointers and returns a picture handle
    /// that is later passed to unlock and display.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal unsafe delegate void* LockEventHandler(void* opaque, void** plane);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal unsafe delegate void UnlockEventHandler(void* opaque, void* picture, void** plane);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal unsafe delegate void DisplayEventHandler(void* opaque, void* picture);

    public class VlcMediaPlayerWraper
    {
        /// <summary>
        /// The wrapped player, created in the constructor and disposed in Dispose.
        /// </summary>
        private VlcMediaPlayer mMediaPlayer;
        /// <summary>
        /// Stays null until InitOutputTextureSize runs, either from SetFixedTextureSize or from the
        /// first OnPlaying.
        /// </summary>
        private MemoryRenderer mMemoryRenderer;
        /// <summary>
        /// Set once OnPlaying has sized the output. Later Playing events, such as resuming after a
        /// pause, then return immediately.
        /// </summary>
        private bool bInit = false;
        public MemoryRenderer MemoryRenderer
        {
            get { return mMemoryRenderer; }
        }

        /// <summary>
        /// When true, OnPlaying ignores the track dimensions and keeps the renderer that was built
        /// from the caller's size.
        /// </summary>
        private bool mFixedTextureSize = false;
        private int SUPPORT_MAX_WIDTH = 4096;
        private int SUPPORT_MAX_HEIGHT = 4096;
        /// <summary>
        /// OnPlaying is attached before any media is set, so the first Playing event always reaches
        /// the sizing logic. The two limits default to 4096.
        /// </summary>
        public VlcMediaPlayerWraper(DirectoryInfo libDirectoryInfo, int maxWidth = 4096, int maxHeight = 4096)
        {
            mMediaPlayer = new VlcMediaPlayer(libDirectoryInfo);
            mMediaPlayer.Playing += OnPlaying;
            SUPPORT_MAX_WIDTH = maxWidth;
            SUPPORT_MAX_HEIGHT = maxHeight;
        }

        private void InitOutputTextureSize(int width, int height)
        {
            // Ratio is taken before clamping so the height follows the clamped width. For
            // 8192x4096 with a 4096 limit, the ratio is 2.0, Width is 4096 and Height is min(4096,
            // 2048) = 2048. A source narrower than the limit keeps its own size, because the min
            // caps Height at the source height. A Height over its limit is capped in turn, and
            // the width follows it.
            float ratio = width * 1f / height;
            Width = Math.Min(width, SUPPORT_MAX_WIDTH);
            Height = Math.Min(height, (int)(Width / ratio));
            if (Height > SUPPORT_MAX_HEIGHT)
            {
                Height = SUPPORT_MAX_HEIGHT;
                Width = (int)(Height * ratio);
            }
            // Each call builds a new renderer and replaces the field. Width and Height are passed
            // both here and in the RV24 format, which is packed 24-bit RGB.
            mMemoryRenderer = new MemoryRenderer(mMediaPlayer.Manager, mMediaPlayer.VlcMediaPlayerInstance, Width, Height);
            mMemoryRenderer.SetFormat(new BitmapFormat(Width, Height, ChromaType.RV24));
            // Connects the renderer's frames to FrameChanged by way of OnNewFrameCallback.
            mMemoryRenderer.SetCallback(OnNewFrameCallback);
        }

        /// <summary>
        /// Setting the flag makes OnPlaying skip sizing from the video track. The limits from the
        /// constructor still apply to the size given here.
        /// </summary>
        public void SetFixedTextureSize(int width, int height)
        {
            mFixedTextureSize = true;
            InitOutputTextureSize(width, height);
        }

        public void Dispose()
        {
            // Detaching first keeps OnPlaying from creating a renderer while the player is being
            // stopped and disposed.
            mMediaPlayer.Playing -= OnPlaying;
            // Stop is called only if the player is not already stopped. The renderer is released
            // before the player it was built from.
            if (mMediaPlayer.State != MediaStates.Stopped)
            {
                mMediaPlayer.Stop();
            }
            if(mMemoryRenderer != null)
                mMemoryRenderer.Dispose();
            mMediaPlayer.Dispose();
        }

        void OnPlaying(object sender, VlcMediaPlayerPlayingEventArgs e)
        {
            if (bInit)
                return;

            // Reads the track list of the current media at the moment playback starts. With
            // several video tracks, each one calls InitOutputTextureSize in turn, so the last
            // track sets the size.
            MediaTrackInfosStructure[] tracks = mMediaPlayer.GetMedia().TracksInformations;
            foreach (var track in tracks)
            {
                // Audio tracks are skipped. Any track that is neither audio nor video also passes
                // through without effect.
                if (track.Type == MediaTrackTypes.Audio)
                    continue;

                if (track.Type == MediaTrackTypes.Video)
                {
                    // With a fixed size, bInit is not set here. The renderer already exists,
                    // though, so the fallback below is skipped and nothing is rebuilt.
                    if (!mFixedTextureSize)
                    {
                        InitOutputTextureSize((int)track.Video.Width, (int)track.Video.Height);
                        bInit = true;
                    }
                }
            }
            // When no renderer exists yet, a 2048x1024 output is created, so MemoryRenderer is
            // not left null once playback has started.
            if (mMemoryRenderer == null)
            {
                InitOutputTextureSize(2048, 1024);
                bInit = true;
            } 
        }

        /// <summary>
        /// Invoked with the frame width, height, byte count and buffer for each frame the renderer
        /// reports.
        /// </summary>
        public OnFrameChanged FrameChanged { get; set; }
         
        private void OnNewFrameCallback(int width, int height, int size, byte[] buffer)
        {
            // When no handler is attached, frames are dropped here, but they can still be read
            // through CurrentFrame.
            if (FrameChanged != null)
                FrameChanged(width, height, size, buffer);
        }

        /// <summary>
        /// Both are zero until InitOutputTextureSize runs. After that they hold the clamped output
        /// size, not the source size.
        /// </summary>
        public int Width { get; private set; }
        public int Height { get; private set; }
        public byte[] CurrentFrame {
            get {
                // Returns null before a renderer exists, so callers must check for null until
                // playback has started or a fixed size has been set.
                if (mMemoryRenderer != null) return mMemoryRenderer.CurrentBytes; else return null;
            }
        }

        /// <summary>
        /// Changing the media does not reset bInit or the renderer. The output size chosen for the
        /// first media that played is kept for all later media.
        /// </summary>
        public VlcMedia SetMedia(FileInfo file, params string[] options)
        {
            return mMediaPlayer.SetMedia(file, options);
        }
        public VlcMedia SetMedia(Uri uri, params string[] options)
        {
            return mMediaPlayer.SetMedia(uri, options);
        }
        public VlcMedia SetMedia(string mrl, params string[] options)
        {
            return mMediaPlayer.SetMedia(mrl, options);
        }

        public VlcMedia GetMedia()
        {
            return mMediaPlayer.GetMedia();
        }
        public void Play()
        {
            mMediaPlayer.Play();
        }

        public void Pause()
        {
            mMediaPlayer.Pause();
        }

        public void Stop()
        {
            mMediaPlayer.Stop();
        }

        public bool IsPlaying()
        {
            return mMediaPlayer.IsPlaying();
        }

        public bool IsPausable()
        {
            return mMediaPlayer.IsPausable();
        }

        public void NextFrame()
        {
            mMediaPlayer.NextFrame();
        }

        public IEnumerable<FilterModuleDescription> GetAudioFilters()
        {
            return mMediaPlayer.GetAudioFilters();
        }

        public IEnumerable<FilterModuleDescription> GetVideoFilters()
        {
            return mMediaPlayer.GetVideoFilters();
        }

        /// <summary>
        /// Position is passed through as libvlc's playback fraction, from 0.0 at the start to 1.0
        /// at the end.
        /// </summary>
        public float Position { get { return mMediaPlayer.Position; } set { mMediaPlayer.Position = value; } }
        public bool CouldPlay { get { return mMediaPlayer.CouldPlay; } }
        public IChapterManagement Chapters { get { return mMediaPlayer.Chapters; } }
        public float Rate { get { return mMediaPlayer.Rate; } set { mMediaPlayer.Rate = value; } }
        public MediaStates State { get { return mMediaPlayer.State; } }
        public float FramesPerSecond { get { return mMediaPlayer.FramesPerSecond; } }
        public bool IsSeekable { get { return mMediaPlayer.IsSeekable; } }
        public void Navigate(NavigateModes navigateMode)
        {
            mMediaPlayer.Navigate(navigateMode);
        }
        public ISubTitlesManagement SubTitles { get { return mMediaPlayer.SubTitles; } }
        public IVideoManagement Video { get { return mMediaPlayer.Video;  } }
        public IAudioManagement Audio { get { return mMediaPlayer.Audio; } }

        public long Length { get { return mMediaPlayer.Length;  } }
        /// <summary>
        /// Length and Time are libvlc durations in milliseconds. Setting Time seeks within the
        /// media.
        /// </summary>
        public long Time { get { return mMediaPlayer.Time; } set { mMediaPlayer.Time = value; } }
        public int Spu { get { return mMediaPlayer.Spu; } set { mMediaPlayer.Spu = value; } }

        public void TakeSnapshot(FileInfo file)
        {
            // Width and height of zero ask libvlc to save the snapshot at the video's own size.
            mMediaPlayer.TakeSnapshot(file, 0, 0);
        }
        public void TakeSnapshot(FileInfo file, uint width, uint height)
        {
            mMediaPlayer.TakeSnapshot(file, width, height);
        }

        /// <summary>
        /// Each Register/Unregister pair adds or removes a handler directly on the wrapped player's
        /// event. Removing a handler only works with a delegate equal to the one that was added.
        /// </summary>
        public void RegisterBackwardEvent(EventHandler<VlcMediaPlayerBackwardEventArgs> ev)
        {
            mMediaPlayer.Backward += ev;
        }
        public void UnregisterBackwardEvent(EventHandler<VlcMediaPlayerBackwardEventArgs> ev)
        {
            mMediaPlayer.Backward -= ev;
        }

        public void RegisterBufferingEvent(EventHandler<VlcMediaPlayerBufferingEventArgs> ev)
        {
            mMediaPlayer.Buffering += ev;
        }
        public void UnregisterBufferingEvent(EventHandler<VlcMediaPlayerBufferingEventArgs> ev)
        {
            mMediaPlayer.Buffering -= ev;
        }

        public void RegisterEncounteredErrorEvent(EventHandler<VlcMediaPlayerEncounteredErrorEventArgs> ev)
        {
            mMediaPlayer.EncounteredError += ev;
        }
        public void UnregisterEncounteredErrorEvent(EventHandler<VlcMediaPlayerEncounteredErrorEventArgs> ev)
        {
            mMediaPlayer.EncounteredError -= ev;
        }

        public void RegisterEndReachedEvent(EventHandler<VlcMediaPlayerEndReachedEventArgs> ev)
        {
            mMediaPlayer.EndReached += ev;
        }
        public void UnregisterEndReachedEvent(EventHandler<VlcMediaPlayerEndReachedEventArgs> ev)
        {
            mMediaPlayer.EndReached -= ev;
        }

        public void RegisterForwardEvent(EventHandler<VlcMediaPlayerForwardEventArgs> ev)
        {
            mMediaPlayer.Forward += ev;
        }
        public void UnregisterForwardEvent(EventHandler<VlcMediaPlayerForwardEventArgs> ev)
        {
            mMediaPlayer.Forward -= ev;
        }

        public void RegisterLengthChangedEvent(EventHandler<VlcMediaPlayerLengthChangedEventArgs> ev)
        {
            mMediaPlayer.LengthChanged += ev;
        }
        public void UnregisterLengthChangedEvent(EventHandler<VlcMediaPlayerLengthChangedEventArgs> ev)
        {
            mMediaPlayer.LengthChanged -= ev;
        }

        public void RegisterMediaChangedEvent(EventHandler<VlcMediaPlayerMediaChangedEventArgs> ev)
        {
            mMediaPlayer.MediaChanged += ev;
        }
        public void UnregisterMediaChangedEvent(EventHandler<VlcMediaPlayerMediaChangedEventArgs> ev)
        {
            mMediaPlayer.MediaChanged -= ev;
        }

        public void RegisterOpeningEvent(EventHandler<VlcMediaPlayerOpeningEventArgs> ev)
        {
            mMediaPlayer.Opening += ev;
        }
        public void UnregisterOpeningEvent(EventHandler<VlcMediaPlayerOpeningEventArgs> ev)
        {
            mMediaPlayer.Opening -= ev;
        }

        public void RegisterPausableChangedEvent(EventHandler<VlcMediaPlayerPausableChangedEventArgs> ev)
        {
            mMediaPlayer.PausableChanged += ev;
        }
        public void UnregisterPausableChangedEvent(EventHandler<VlcMediaPlayerPausableChangedEventArgs> ev)
        {
            mMediaPlayer.PausableChanged -= ev;
        }

        public void RegisterPausedEvent(EventHandler<VlcMediaPlayerPausedEventArgs> ev)
        {
            mMediaPlayer.Paused += ev;
        }
        public void UnregisterPausedEvent(EventHandler<VlcMediaPlayerPausedEventArgs> ev)
        {
            mMediaPlayer.Paused -= ev;
        }

        /// <summary>
        /// Handlers added here fire on the same Playing event that OnPlaying uses to size the
        /// output. The renderer may not exist yet when they run.
        /// </summary>
        public void RegisterPlayingEvent(EventHandler<VlcMediaPlayerPlayingEventArgs> ev)
        {
            mMediaPlayer.Playing += ev;
        }
        public void UnregisterPlayingEvent(EventHandler<VlcMediaPlayerPlayingEventArgs> ev)
        {
            mMediaPlayer.Playing -= ev;
        }

        public void RegisterPositionChangedEvent(EventHandler<VlcMediaPlayerPositionChangedEventArgs> ev)
        {
            mMediaPlayer.PositionChanged += ev;
        }
        public void UnregisterPositionChangedEvent(EventHandler<VlcMediaPlayerPositionChangedEventArgs> ev)
        {
            mMediaPlayer.PositionChanged -= ev;
        }

        public void RegisterScrambledChangedEvent(EventHandler<VlcMediaPlayerScrambledChangedEventArgs> ev)
        {
            mMediaPlayer.ScrambledChanged += ev;
        }
        public void UnregisterScrambledChangedEvent(EventHandler<VlcMediaPlayerScrambledChangedEventArgs> ev)
        {
            mMediaPlayer.ScrambledChanged -= ev;
        }

        public void RegisterSeekableChangedEvent(EventHandler<VlcMediaPlayerSeekableChangedEventArgs> ev)
        {
            mMediaPlayer.SeekableChanged += ev;
        }
        public void UnregisterSeekableChangedEvent(EventHandler<VlcMediaPlayerSeekableChangedEventArgs> ev)
        {
            mMediaPlayer.SeekableChanged -= ev;
        }

        public void RegisterSnapshotTakenEvent(EventHandler<VlcMediaPlayerSnapshotTakenEventArgs> ev)
        {
            mMediaPlayer.SnapshotTaken += ev;
        }
        public void UnregisterSnapshotTakenEvent(EventHandler<VlcMediaPlayerSnapshotTakenEventArgs> ev)
        {
            mMediaPlayer.SnapshotTaken -= ev;
        }

        /// <summary>
        /// Dispose does not remove handlers registered through these methods. Callers detach their
        /// own handlers with the matching Unregister method.
        /// </summary>
        public void RegisterStoppedEvent(EventHandler<VlcMediaPlayerStoppedEventArgs> ev)
        {
            mMediaPlayer.Stopped += ev;
        }
        public void UnregisterStoppedEvent(EventHandler<VlcMediaPlayerStoppedEventArgs> ev)
        {
            mMediaPlayer.Stopped -= ev;
        }

        public void RegisterTimeChangedEvent(EventHandler<VlcMediaPlayerTimeChangedEventArgs> ev)
        {
            mMediaPlayer.TimeChanged += ev;
        }
        public void UnregisterTimeChangedEvent(EventHandler<VlcMediaPlayerTimeChangedEventArgs> ev)
        {
            mMediaPlayer.TimeChanged -= ev;
        }

        public void RegisterTitleChangedEvent(EventHandler<VlcMediaPlayerTitleChangedEventArgs> ev)
        {
            mMediaPlayer.TitleChanged += ev;
        }
        public void UnregisterTitleChangedEvent(EventHandler<VlcMediaPlayerTitleChangedEventArgs> ev)
        {
            mMediaPlayer.TitleChanged -= ev;
        }

        /// <summary>
        /// The VideoOutChanged event has no connection to the renderer: the output size is still
        /// fixed by the first Playing event or by SetFixedTextureSize.
        /// </summary>
        public void RegisterVideoOutChangedEvent(EventHandler<VlcMediaPlayerVideoOutChangedEventArgs> ev)
        {
            mMediaPlayer.VideoOutChanged += ev;
        }
        public void UnregisterVideoOutChangedEvent(EventHandler<VlcMediaPlayerVideoOutChangedEventArgs> ev)
        {
            mMediaPlayer.VideoOutChanged -= ev;
        }
    }
}
