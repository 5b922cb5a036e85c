// Stand-in for Vlc.DotNet.Core, which no registry here serves: the native side that the wrapper
// and its MemoryRenderer reach, handed on to LibVLCSharp and the system's libVLC.
using System;
using System.Runtime.InteropServices;
using LibVLCSharp.Shared;

namespace Vlc.DotNet.Core.Interops
{
    public class VlcMediaPlayerInstance
    {
        internal VlcMediaPlayerInstance(MediaPlayer player) { Player = player; }
        internal MediaPlayer Player { get; private set; }
    }

    public class VlcManager
    {
        [DllImport("libvlc", CallingConvention = CallingConvention.Cdecl)]
        private static extern void libvlc_video_set_callbacks(IntPtr mediaPlayer, IntPtr lockCallback, IntPtr unlockCallback, IntPtr displayCallback, IntPtr userData);

        /// <summary>
        /// The callbacks are Cdecl function pointers; the caller keeps their delegates alive.
        /// </summary>
        public void SetVideoCallbacks(VlcMediaPlayerInstance instance, IntPtr lockCallback, IntPtr unlockCallback, IntPtr displayCallback, IntPtr userData)
        {
            libvlc_video_set_callbacks(instance.Player.NativeReference, lockCallback, unlockCallback, displayCallback, userData);
        }

        public void SetVideoFormat(VlcMediaPlayerInstance instance, string chroma, uint width, uint height, uint pitch)
        {
            instance.Player.SetVideoFormat(chroma, width, height, pitch);
        }
    }
}

namespace Vlc.DotNet.Core.Interops.Signatures
{
    /// <summary>
    /// The values are libVLC's own, as LibVLCSharp's enums also are.
    /// </summary>
    public enum MediaStates { NothingSpecial, Opening, Buffering, Playing, Paused, Stopped, Ended, Error }
    public enum MediaTrackTypes { Unknown = -1, Audio, Video, Text }
    public enum NavigateModes { Activate, Up, Down, Left, Right, Popup }

    public struct MediaTrackInfosStructure
    {
        public MediaTrackTypes Type;
        public VideoTrackInfosStructure Video;
    }

    public struct VideoTrackInfosStructure
    {
        public uint Width;
        public uint Height;
    }
}
