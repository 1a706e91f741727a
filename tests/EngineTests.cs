/*
 * Tests the engine against tiny 4x2 grey frames. Each test gets a fresh engine and event provider
 * whose Heard handler records every completion as customData:detected, so the expected lists also
 * fix the order of reads. Frames reach the engine either as temporary PGM files, deleted in
 * Dispose, or as pinned arrays passed by raw address. Failure tests check both the thrown
 * exception and the engine's last error text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using TelraVik;
using Xunit;

public class EngineTests : IDisposable
{
    // 4x2 frames: a plain grey row over a row that has, in Plate, a dark and a light pixel on its right.
    private static readonly byte[] Plate = { 128, 128, 128, 128, 128, 128, 10, 250 };
    private static readonly byte[] Plain = { 128, 128, 128, 128, 128, 128, 128, 128 };

    private readonly ANPREngine engine = new ANPREngine();
    private readonly _IANPREngineEvents_Event events;
    /// <summary>
    /// Completions in arrival order, e.g. customData 1 with a plate gives "1:True".
    /// </summary>
    private readonly List<string> heard = new List<string>();
    private readonly List<string> files = new List<string>();

    public EngineTests()
    {
        // Mono does not make the event provider that [ComEventInterface] names; the caller does (../shared/mono-com.md).
        var attribute = (ComEventInterfaceAttribute)typeof(_IANPREngineEvents_Event).GetCustomAttributes(typeof(ComEventInterfaceAttribute), false)[0];
        // The engine is the provider's only constructor argument, and both public and non-public
        // constructors are searched.
        this.events = (_IANPREngineEvents_Event)Activator.CreateInstance(attribute.EventProvider, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, new object[] { this.engine }, null);
        this.events.FrameProcessingCompleted += this.Heard;
        this.engine.Init(false);
        this.engine.SetCountryCode("DE");
        this.engine.SetXOption("MinPlateHeight", "10");
    }

    public void Dispose()
    {
        ((IDisposable)this.events).Dispose();
        // Removes every frame file Pgm created, including those written by tests that failed.
        this.files.ForEach(File.Delete);
    }

    private void Heard(int customData, bool bPlateDetected)
    {
        this.heard.Add(customData + ":" + bPlateDetected);
    }

    private string Pgm(byte[] pixels)
    {
        string path = Path.GetTempFileName();
        // Binary PGM header for width 4, height 2 and maximum value 255, so the eight pixel bytes
        // fill the frame row by row.
        File.WriteAllBytes(path, System.Text.Encoding.ASCII.GetBytes("P5\n4 2\n255\n").Concat(pixels).ToArray());
        this.files.Add(path);
        return path;
    }

    private static void Pinned(byte[] pixels, Action<long> read)
    {
        // Pinning keeps the collector from moving the array while the engine reads through the raw
        // address, and the finally frees the pin even when read throws.
        GCHandle handle = GCHandle.Alloc(pixels, GCHandleType.Pinned);
        try
        {
            read(handle.AddrOfPinnedObject().ToInt64());
        }
        finally
        {
            handle.Free();
        }
    }

    private string LastError()
    {
        string text = null;
        this.engine.GetLastErrorText(ref text);
        return text;
    }

    [Fact]
    public void ReadFromFileDetectsContrast()
    {
        this.engine.ReadFromFile(this.Pgm(Plate), 1);
        this.engine.ReadFromFile(this.Pgm(Plain), 2);
        Assert.Equal(new[] { "1:True", "2:False" }, this.heard);
    }

    [Fact]
    public void ReadFromBufferAndBuffer2ReadPixelsInMemory()
    {
        // Rows 5 bytes apart: the dark padding byte is no pixel.
        byte[] grey = { 128, 128, 128, 128, 0, 128, 128, 10, 250, 0 };
        Pinned(grey, p => this.engine.ReadFromBuffer(p, 4, 2, 5, 8, 3));
        // Each Plate value is repeated three times, giving 24 bytes with 12 per row, which are the
        // values passed next.
        byte[] bgr = Plate.SelectMany(v => new[] { v, v, v }).ToArray();
        Pinned(bgr, p => this.engine.ReadFromBuffer2(p, 4, 2, 12, 24, ImageBufferFormatEnum.IBF_RGB, 4));
        Pinned(Plain, p => this.engine.ReadFromBuffer2(p, 4, 2, 4, 12, ImageBufferFormatEnum.IBF_YUV, 5));
        Assert.Equal(new[] { "3:True", "4:True", "5:False" }, this.heard);
    }

    [Fact]
    public void ScanRectangleAndMaskLimitTheScannedPixels()
    {
        string frame = this.Pgm(Plate);
        // The rectangle covers only the plain top row, so read 1 misses the contrast; after Reset,
        // read 2 sees the whole frame again.
        this.engine.SetScanRectangle(0, 0, 4, 1);
        this.engine.ReadFromFile(frame, 1);
        this.engine.Reset();
        this.engine.ReadFromFile(frame, 2);
        // The mask is 0 only at the dark pixel, which is enough to make read 3 report no plate.
        this.engine.SetMaskFromFile(this.Pgm(new byte[] { 255, 255, 255, 255, 255, 255, 0, 255 }));
        this.engine.ReadFromFile(frame, 3);
        Assert.Equal(new[] { "1:False", "2:True", "3:False" }, this.heard);
    }

    [Fact]
    public void EveryAdvisedHandlerHearsUntilRemovedOrDisposed()
    {
        var other = new List<int>();
        // No reference to this lambda is kept, so it can't be removed; only disposing the provider
        // stops it.
        this.events.FrameProcessingCompleted += (customData, bPlateDetected) => other.Add(customData);
        string frame = this.Pgm(Plate);
        this.engine.ReadFromFile(frame, 1);
        this.events.FrameProcessingCompleted -= this.Heard;
        this.engine.ReadFromFile(frame, 2);
        ((IDisposable)this.events).Dispose();
        this.engine.ReadFromFile(frame, 3);
        Assert.Equal(new[] { "1:True" }, this.heard);
        Assert.Equal(new[] { 1, 2 }, other);
    }

    [Fact]
    public void FailedReadThrowsAndGetLastErrorTextExplains()
    {
        string missing = Path.Combine(Path.GetTempPath(), "no-such-frame.pgm");
        // A fresh engine reports an empty error text.
        Assert.Equal("", this.LastError());
        Assert.Throws<COMException>(() => this.engine.ReadFromFile(missing, 1));
        Assert.Contains(missing, this.LastError());
        Pinned(Plain, p => Assert.Throws<COMException>(() => this.engine.ReadFromBuffer(p, 4, 2, 4, 16, 2)));
        Assert.Contains("16", this.LastError());
        Pinned(Plain, p => Assert.Throws<COMException>(() => this.engine.ReadFromBuffer2(p, 4, 2, 4, 8, ImageBufferFormatEnum.IBF_Unknown, 3)));
        // These unsupported reads throw NotImplementedException rather than COMException, yet
        // still leave an explaining text.
        Assert.Throws<NotImplementedException>(() => this.engine.ReadFromMemFile(Plate, Plate.Length, 4));
        Assert.Contains("SAFEARRAY", this.LastError());
        Assert.Throws<NotImplementedException>(() => this.engine.ReadFromBitmap(1, 5));
        Assert.Contains("GDI", this.LastError());
        // No failed read raises the completion event.
        Assert.Empty(this.heard);
    }

    [Fact]
    public void LicenceManagerRefuses()
    {
        LicManager licence = new LicManager();
        string message = null;
        licence.ActivateLicenseOnline("ANY-KEY", ref message);
        Assert.Contains("refused", message);
        Assert.Throws<COMException>(() => licence.RequestTrialLicenseKey());
        Assert.Throws<COMException>(() => licence.GetRuntimeLicenseExpDate());
    }
}
