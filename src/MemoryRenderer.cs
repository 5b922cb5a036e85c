/*
 * Makes libVLC decode each video frame into unmanaged memory as packed 24-bit RGB, then copies
 * every finished frame into a new managed byte array, keeps it as CurrentBytes and passes it to an
 * optional callback. The constructor stores the lock, unlock and display delegates in fields, sets
 * the format, and only then registers their function pointers with the player. From then on libVLC
 * calls OnLock to get a buffer sized for the current format and OnDisplay once the picture is in
 * it. SetFormat may change the size between frames, because OnLock compares sizes and reallocates.
 * Dispose unregisters the callbacks before it frees the buffer.
 */
using System;
using System.Runtime.InteropServices;
using Vlc.DotNet.Core.Interops;

namespace Vlc.DotNet.Core
{
    /// <summary>
    /// Receives the frame size in pixels, the byte count, and the same array that becomes
    /// CurrentBytes.
    /// </summary>
    public delegate void OnFrameChanged(int width, int height, int size, byte[] buffer);

    public enum ChromaType { RV24 }

    public class BitmapFormat
    {
        public BitmapFormat(int width, int height, ChromaType chroma)
        {
            Width = width;
            Height = height;
            Chroma = chroma;
            // RV24 is 3 bytes a pixel.
            Pitch = width * 3;
            ImageSize = Pitch * height;
        }

        public int Width { get; private set; }
        public int Height { get; private set; }
        public ChromaType Chroma { get; private set; }
        public int Pitch { get; private set; }
        public int ImageSize { get; private set; }
    }

    /// <summary>
    /// Memory from Alloc comes from AllocHGlobal, so it must be released through Free and not
    /// through any other allocator.
    /// </summary>
    internal static unsafe class MemoryHeap
    {
        public static void* Alloc(int size)
        {
            return Marshal.AllocHGlobal(size).ToPointer();
        }

        public static void Free(void* block)
        {
            Marshal.FreeHGlobal((IntPtr)block);
        }
    }

    /// <summary>
    /// Has libVLC draw each frame into a PixelData buffer, then hands a copy of it on as bytes.
    /// </summary>
    public class MemoryRenderer : IDisposable
    {
        private readonly VlcManager mManager;
        private readonly VlcMediaPlayerInstance mInstance;
        // libVLC calls these from its own threads, so the delegates are kept alive here.
        private readonly LockEventHandler mLock;
        private readonly UnlockEventHandler mUnlock;
        private readonly DisplayEventHandler mDisplay;
        /// <summary>
        /// Read by OnLock and OnDisplay on libVLC's threads and replaced by SetFormat, so the size
        /// that a frame is drawn and reported at is the one current when the callback runs.
        /// </summary>
        private BitmapFormat mFormat;
        private PixelData mPixelData;
        private OnFrameChanged mCallback;

        public unsafe MemoryRenderer(VlcManager manager, VlcMediaPlayerInstance instance, int width, int height)
        {
            mManager = manager;
            mInstance = instance;
            mLock = OnLock;
            mUnlock = OnUnlock;
            mDisplay = OnDisplay;
            SetFormat(new BitmapFormat(width, height, ChromaType.RV24));
            // The opaque pointer is IntPtr.Zero, so the callbacks get null for it and ignore it;
            // they reach this object's state through the delegates' target.
            mManager.SetVideoCallbacks(mInstance, Marshal.GetFunctionPointerForDelegate(mLock),
                Marshal.GetFunctionPointerForDelegate(mUnlock), Marshal.GetFunctionPointerForDelegate(mDisplay), IntPtr.Zero);
        }

        public byte[] CurrentBytes { get; private set; }

        public void SetFormat(BitmapFormat format)
        {
            mFormat = format;
            mManager.SetVideoFormat(mInstance, format.Chroma.ToString(), (uint)format.Width, (uint)format.Height, (uint)format.Pitch);
        }

        public void SetCallback(OnFrameChanged callback)
        {
            mCallback = callback;
        }

        private unsafe void* OnLock(void* opaque, void** plane)
        {
            // The buffer is made on the first frame, and again when the format's size has changed.
            if (mPixelData.size != mFormat.ImageSize)
            {
                mPixelData.Dispose();
                mPixelData = new PixelData(mFormat.ImageSize);
            }
            *plane = mPixelData.pPixelData;
            // The returned value is the picture handle that libVLC hands to unlock and display;
            // both ignore it, so null is enough.
            return null;
        }

        private unsafe void OnUnlock(void* opaque, void* picture, void** plane)
        {
        }

        private unsafe void OnDisplay(void* opaque, void* picture)
        {
            // A fresh array for each frame, so an array that a caller or CurrentBytes still holds
            // is not overwritten by later frames.
            byte[] bytes = new byte[mPixelData.size];
            Marshal.Copy((IntPtr)mPixelData.pPixelData, bytes, 0, bytes.Length);
            CurrentBytes = bytes;
            if (mCallback != null)
                mCallback(mFormat.Width, mFormat.Height, bytes.Length, bytes);
        }

        public void Dispose()
        {
            // Callbacks are cleared first, so libVLC is not left pointing at a buffer that the
            // next line frees.
            mManager.SetVideoCallbacks(mInstance, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
            mPixelData.Dispose();
        }
    }
}
