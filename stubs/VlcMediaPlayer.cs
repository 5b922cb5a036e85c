// Stand-in for Vlc.DotNet.Core, which no registry here serves. It holds only what the wrapper
// uses and hands each call on to LibVLCSharp, which drives the system's libVLC.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LibVLCSharp.Shared;
using Vlc.DotNet.Core.Interops;
using Vlc.DotNet.Core.Interops.Signatures;

namespace Vlc.DotNet.Core
{
    public class VlcMediaPlayer : IDisposable
    {
        private readonly LibVLC mLibVlc;
        private readonly MediaPlayer mPlayer;

        /// <summary>
        /// On Linux libVLC is the system's own, so the folder is not used: LibVLCSharp refuses one.
        /// </summary>
        public VlcMediaPlayer(DirectoryInfo vlcLibDirectory)
        {
            // The Vlc.DotNet.Core player loads libVLC from the given folder; this stub ignores the
            // argument, and LibVLCSharp's initialisation locates the library instead.
            LibVLCSharp.Shared.Core.Initialize();
            mLibVlc = new LibVLC();
            mPlayer = new MediaPlayer(mLibVlc);
            Manager = new VlcManager();
            VlcMediaPlayerInstance = new VlcMediaPlayerInstance(mPlayer);
            var management = new Management(mPlayer);
            Chapters = management;
            SubTitles = management;
            Video = management;
            Audio = management;

            mPlayer.Backward += (s, e) => Backward?.Invoke(this, new VlcMediaPlayerBackwardEventArgs());
            mPlayer.Buffering += (s, e) => Buffering?.Invoke(this, new VlcMediaPlayerBufferingEventArgs(e.Cache));
            mPlayer.EncounteredError += (s, e) => EncounteredError?.Invoke(this, new VlcMediaPlayerEncounteredErrorEventArgs());
            mPlayer.EndReached += (s, e) => EndReached?.Invoke(this, new VlcMediaPlayerEndReachedEventArgs());
            mPlayer.Forward += (s, e) => Forward?.Invoke(this, new VlcMediaPlayerForwardEventArgs());
            mPlayer.LengthChanged += (s, e) => LengthChanged?.Invoke(this, new VlcMediaPlayerLengthChangedEventArgs(e.Length));
            mPlayer.MediaChanged += (s, e) => MediaChanged?.Invoke(this, new VlcMediaPlayerMediaChangedEventArgs(new VlcMedia(e.Media)));
            mPlayer.Opening += (s, e) => Opening?.Invoke(this, new VlcMediaPlayerOpeningEventArgs());
            mPlayer.PausableChanged += (s, e) => PausableChanged?.Invoke(this, new VlcMediaPlayerPausableChangedEventArgs(e.Pausable != 0));
            mPlayer.Paused += (s, e) => Paused?.Invoke(this, new VlcMediaPlayerPausedEventArgs());
            mPlayer.Playing += (s, e) => Playing?.Invoke(this, new VlcMediaPlayerPlayingEventArgs());
            mPlayer.PositionChanged += (s, e) => PositionChanged?.Invoke(this, new VlcMediaPlayerPositionChangedEventArgs(e.Position));
            mPlayer.ScrambledChanged += (s, e) => ScrambledChanged?.Invoke(this, new VlcMediaPlayerScrambledChangedEventArgs(e.Scrambled != 0));
            mPlayer.SeekableChanged += (s, e) => SeekableChanged?.Invoke(this, new VlcMediaPlayerSeekableChangedEventArgs(e.Seekable != 0));
            mPlayer.SnapshotTaken += (s, e) => SnapshotTaken?.Invoke(this, new VlcMediaPlayerSnapshotTakenEventArgs(e.Filename));
            mPlayer.Stopped += (s, e) => Stopped?.Invoke(this, new VlcMediaPlayerStoppedEventArgs());
            mPlayer.TimeChanged += (s, e) => TimeChanged?.Invoke(this, new VlcMediaPlayerTimeChangedEventArgs(e.Time));
            mPlayer.TitleChanged += (s, e) => TitleChanged?.Invoke(this, new VlcMediaPlayerTitleChangedEventArgs(e.Title));
            mPlayer.Vout += (s, e) => VideoOutChanged?.Invoke(this, new VlcMediaPlayerVideoOutChangedEventArgs(e.Count));
        }

        public event EventHandler<VlcMediaPlayerBackwardEventArgs> Backward;
        public event EventHandler<VlcMediaPlayerBufferingEventArgs> Buffering;
        public event EventHandler<VlcMediaPlayerEncounteredErrorEventArgs> EncounteredError;
        public event EventHandler<VlcMediaPlayerEndReachedEventArgs> EndReached;
        public event EventHandler<VlcMediaPlayerForwardEventArgs> Forward;
        public event EventHandler<VlcMediaPlayerLengthChangedEventArgs> LengthChanged;
        public event EventHandler<VlcMediaPlayerMediaChangedEventArgs> MediaChanged;
        public event EventHandler<VlcMediaPlayerOpeningEventArgs> Opening;
        public event EventHandler<VlcMediaPlayerPausableChangedEventArgs> PausableChanged;
        public event EventHandler<VlcMediaPlayerPausedEventArgs> Paused;
        public event EventHandler<VlcMediaPlayerPlayingEventArgs> Playing;
        public event EventHandler<VlcMediaPlayerPositionChangedEventArgs> PositionChanged;
        public event EventHandler<VlcMediaPlayerScrambledChangedEventArgs> ScrambledChanged;
        public event EventHandler<VlcMediaPlayerSeekableChangedEventArgs> SeekableChanged;
        public event EventHandler<VlcMediaPlayerSnapshotTakenEventArgs> SnapshotTaken;
        public event EventHandler<VlcMediaPlayerStoppedEventArgs> Stopped;
        public event EventHandler<VlcMediaPlayerTimeChangedEventArgs> TimeChanged;
        public event EventHandler<VlcMediaPlayerTitleChangedEventArgs> TitleChanged;
        public event EventHandler<VlcMediaPlayerVideoOutChangedEventArgs> VideoOutChanged;

        public VlcManager Manager { get; private set; }
        public VlcMediaPlayerInstance VlcMediaPlayerInstance { get; private set; }
        public IChapterManagement Chapters { get; private set; }
        public ISubTitlesManagement SubTitles { get; private set; }
        public IVideoManagement Video { get; private set; }
        public IAudioManagement Audio { get; private set; }

        public VlcMedia SetMedia(FileInfo file, params string[] options)
        {
            return SetMedia(new Media(mLibVlc, file.FullName, FromType.FromPath, options));
        }

        public VlcMedia SetMedia(Uri uri, params string[] options)
        {
            return SetMedia(new Media(mLibVlc, uri, options));
        }

        public VlcMedia SetMedia(string mrl, params string[] options)
        {
            return SetMedia(new Media(mLibVlc, mrl, FromType.FromLocation, options));
        }

        private VlcMedia SetMedia(Media media)
        {
            mPlayer.Media = media;
            return new VlcMedia(media);
        }

        public VlcMedia GetMedia()
        {
            return new VlcMedia(mPlayer.Media);
        }

        public void Play() { mPlayer.Play(); }
        public void Pause() { mPlayer.Pause(); }
        public void Stop() { mPlayer.Stop(); }
        public bool IsPlaying() { return mPlayer.IsPlaying; }
        public bool IsPausable() { return mPlayer.CanPause; }
        public bool IsSeekable { get { return mPlayer.IsSeekable; } }
        public void NextFrame() { mPlayer.NextFrame(); }
        public void Navigate(NavigateModes navigateMode) { mPlayer.Navigate((uint)navigateMode); }

        public void TakeSnapshot(FileInfo file, uint width, uint height)
        {
            mPlayer.TakeSnapshot(0, file.FullName, width, height);
        }

        public IEnumerable<FilterModuleDescription> GetAudioFilters()
        {
            return mLibVlc.AudioFilters.Select(m => new FilterModuleDescription(m.Name, m.LongName));
        }

        public IEnumerable<FilterModuleDescription> GetVideoFilters()
        {
            return mLibVlc.VideoFilters.Select(m => new FilterModuleDescription(m.Name, m.LongName));
        }

        public float Position { get { return mPlayer.Position; } set { mPlayer.Position = value; } }
        public long Time { get { return mPlayer.Time; } set { mPlayer.Time = value; } }
        public long Length { get { return mPlayer.Length; } }
        public float Rate { get { return mPlayer.Rate; } set { mPlayer.SetRate(value); } }
        public MediaStates State { get { return (MediaStates)mPlayer.State; } }
        public float FramesPerSecond { get { return mPlayer.Fps; } }
        public bool CouldPlay { get { return mPlayer.WillPlay; } }
        public int Spu { get { return mPlayer.Spu; } set { mPlayer.SetSpu(value); } }

        public void Dispose()
        {
            mPlayer.Dispose();
            mLibVlc.Dispose();
        }

        /// <summary>
        /// One object serves all four interfaces, and these interfaces hold only a few members,
        /// fewer than the Vlc.DotNet.Core interfaces of the same names.
        /// </summary>
        private class Management : IChapterManagement, ISubTitlesManagement, IVideoManagement, IAudioManagement
        {
            private readonly MediaPlayer mPlayer;
            public Management(MediaPlayer player) { mPlayer = player; }
            int IChapterManagement.Count { get { return mPlayer.ChapterCount; } }
            int IChapterManagement.Current { get { return mPlayer.Chapter; } set { mPlayer.Chapter = value; } }
            int ISubTitlesManagement.Count { get { return mPlayer.SpuCount; } }
            int ISubTitlesManagement.Current { get { return mPlayer.Spu; } set { mPlayer.SetSpu(value); } }
            public string AspectRatio { get { return mPlayer.AspectRatio; } set { mPlayer.AspectRatio = value; } }
            public int Volume { get { return mPlayer.Volume; } set { mPlayer.Volume = value; } }
            public bool IsMute { get { return mPlayer.Mute; } set { mPlayer.Mute = value; } }
        }
    }

    public interface IChapterManagement { int Count { get; } int Current { get; set; } }
    public interface ISubTitlesManagement { int Count { get; } int Current { get; set; } }
    public interface IVideoManagement { string AspectRatio { get; set; } }
    public interface IAudioManagement { int Volume { get; set; } bool IsMute { get; set; } }

    public class VlcMedia
    {
        private readonly Media mMedia;
        internal VlcMedia(Media media) { mMedia = media; }

        public MediaTrackInfosStructure[] TracksInformations
        {
            get
            {
                return mMedia.Tracks.Select(t => new MediaTrackInfosStructure
                {
                    Type = (MediaTrackTypes)t.TrackType,
                    Video = new VideoTrackInfosStructure { Width = t.Data.Video.Width, Height = t.Data.Video.Height }
                }).ToArray();
            }
        }
    }

    public class FilterModuleDescription
    {
        public FilterModuleDescription(string name, string longName) { Name = name; LongName = longName; }
        public string Name { get; private set; }
        public string LongName { get; private set; }
    }

    public class VlcMediaPlayerBackwardEventArgs : EventArgs { }
    public class VlcMediaPlayerEncounteredErrorEventArgs : EventArgs { }
    public class VlcMediaPlayerEndReachedEventArgs : EventArgs { }
    public class VlcMediaPlayerForwardEventArgs : EventArgs { }
    public class VlcMediaPlayerOpeningEventArgs : EventArgs { }
    public class VlcMediaPlayerPausedEventArgs : EventArgs { }
    public class VlcMediaPlayerPlayingEventArgs : EventArgs { }
    public class VlcMediaPlayerStoppedEventArgs : EventArgs { }

    /// <summary>
    /// The events below carry the one value that libVLC gives with them.
    /// </summary>
    public class VlcMediaPlayerEventArgs<T> : EventArgs
    {
        public VlcMediaPlayerEventArgs(T value) { Value = value; }
        public T Value { get; private set; }
    }
    public class VlcMediaPlayerBufferingEventArgs : VlcMediaPlayerEventArgs<float> { public VlcMediaPlayerBufferingEventArgs(float newCache) : base(newCache) { } }
    public class VlcMediaPlayerLengthChangedEventArgs : VlcMediaPlayerEventArgs<long> { public VlcMediaPlayerLengthChangedEventArgs(long newLength) : base(newLength) { } }
    public class VlcMediaPlayerMediaChangedEventArgs : VlcMediaPlayerEventArgs<VlcMedia> { public VlcMediaPlayerMediaChangedEventArgs(VlcMedia newMedia) : base(newMedia) { } }
    public class VlcMediaPlayerPausableChangedEventArgs : VlcMediaPlayerEventArgs<bool> { public VlcMediaPlayerPausableChangedEventArgs(bool isPausable) : base(isPausable) { } }
    public class VlcMediaPlayerPositionChangedEventArgs : VlcMediaPlayerEventArgs<float> { public VlcMediaPlayerPositionChangedEventArgs(float newPosition) : base(newPosition) { } }
    public class VlcMediaPlayerScrambledChangedEventArgs : VlcMediaPlayerEventArgs<bool> { public VlcMediaPlayerScrambledChangedEventArgs(bool isScrambled) : base(isScrambled) { } }
    public class VlcMediaPlayerSeekableChangedEventArgs : VlcMediaPlayerEventArgs<bool> { public VlcMediaPlayerSeekableChangedEventArgs(bool isSeekable) : base(isSeekable) { } }
    public class VlcMediaPlayerSnapshotTakenEventArgs : VlcMediaPlayerEventArgs<string> { public VlcMediaPlayerSnapshotTakenEventArgs(string fileName) : base(fileName) { } }
    public class VlcMediaPlayerTimeChangedEventArgs : VlcMediaPlayerEventArgs<long> { public VlcMediaPlayerTimeChangedEventArgs(long newTime) : base(newTime) { } }
    public class VlcMediaPlayerTitleChangedEventArgs : VlcMediaPlayerEventArgs<int> { public VlcMediaPlayerTitleChangedEventArgs(int newTitle) : base(newTitle) { } }
    public class VlcMediaPlayerVideoOutChangedEventArgs : VlcMediaPlayerEventArgs<int> { public VlcMediaPlayerVideoOutChangedEventArgs(int newCount) : base(newCount) { } }
}
