/*
 * Drives the WBFSSync library against a partition image that appears as drive E, the same way the
 * console operations call it. FormatAndOpen formats the drive and returns an open WBFSDevice that
 * each caller closes, because later Open calls and other tests reuse the same image. Results are
 * integer codes: 0 for success, and negative values that the asserts tie to specific refusals or
 * to changes applied with adjustment. Other cases cover raw IO contexts and their lock rules, and
 * the static OperationManager with its counters, events and clipboard chain; handlers are detached
 * again because static state outlives each test.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Xunit;

namespace WBFSSync.Tests
{
    /// <summary>
    /// The WBFSSync library, called as DevConsole's Operations.cs calls it.
    /// </summary>
    public class WBFSSyncTests
    {
        static WBFSDevice FormatAndOpen()
        {
            Images.Drive('E');
            Assert.Equal(0, WBFSDevice.Format("E:\\"));
            WBFSDevice wbfs = new WBFSDevice();
            Assert.Equal(0, wbfs.Open("E:\\", false));
            return wbfs;
        }

        [Fact]
        public void FormatThenOpenByLetterOrImagePath()
        {
            WBFSDevice wbfs = FormatAndOpen();
            Assert.Equal(0, wbfs.DiscCount);
            // An index past the last disc gives null; on an empty partition index 0 is already
            // past it.
            Assert.Null(wbfs.GetDiscByIndex(0));
            wbfs.Close();

            // The backing image file under Images.Drives opens as the same empty partition as the
            // letter E.
            Assert.Equal(0, wbfs.Open(Path.Combine(Images.Drives, "E.img"), false));
            Assert.Equal(0, wbfs.DiscCount);
            wbfs.Close();

            // A header that disagrees with the device size opens only when forced.
            using (FileStream fs = File.OpenWrite(Path.Combine(Images.Drives, "E.img")))
                fs.SetLength(3L << 30);
            // The image now ends at 3 GiB (3L << 30) while the partition was formatted at 2 GiB;
            // -5 is the unforced refusal.
            Assert.Equal(-5, wbfs.Open("E:\\", false));
            Assert.Equal(0, wbfs.Open("E:\\", true));
            wbfs.Close();

            // A drive letter with no device gives -12, and a file of 4096 zero bytes that holds no
            // partition header gives -3.
            Assert.Equal(-12, wbfs.Open("Q:\\", false));
            string notPartition = Path.Combine(Images.Folder("open"), "plain.img");
            File.WriteAllBytes(notPartition, new byte[4096]);
            Assert.Equal(-3, wbfs.Open(notPartition, false));
        }

        [Fact]
        public void AddDiscListsReplacesAndRefuses()
        {
            string dir = Images.Folder("add");
            WBFSDevice wbfs = FormatAndOpen();
            ProgressIndicator progress = new ProgressIndicator();
            Assert.Equal(0, wbfs.AddDisc(Images.Iso(dir, "RABC01", "First Game"), progress, false));
            // Progress stands at exactly 1.0 once a successful add returns.
            Assert.Equal(1.0, progress.Ratio);
            // The extra true makes the second image double-layer, as IsDoubleLayer on it confirms.
            Assert.Equal(0, wbfs.AddDisc(Images.Iso(dir, "RXYZ02", "Second Game", true), new ProgressIndicator(), false));

            Assert.Equal(2, wbfs.DiscCount);
            IDisc first = wbfs.GetDiscByIndex(0), second = wbfs.GetDiscByIndex(1);
            Assert.Equal("RABC01", first.Code);
            Assert.Equal("First Game", first.Name);
            Assert.False(first.IsDoubleLayer);
            // The header area and the two 2 MiB blocks that the game partition spans.
            Assert.Equal(6L << 20, first.WBFSSize);
            Assert.Equal("Second Game", wbfs.GetDiscByCode("RXYZ02").Name);
            Assert.True(second.IsDoubleLayer);
            Assert.Null(wbfs.GetDiscByIndex(2));

            // Adding a code that is already present gives -10 unless the last argument is true;
            // with true the disc is replaced and the count stays at 2.
            Assert.Equal(-10, wbfs.AddDisc(Path.Combine(dir, "RABC01.iso"), new ProgressIndicator(), false));
            Assert.Equal(0, wbfs.AddDisc(Path.Combine(dir, "RABC01.iso"), new ProgressIndicator(), true));
            Assert.Equal(2, wbfs.DiscCount);

            File.WriteAllBytes(Path.Combine(dir, "junk.iso"), new byte[0x60000]);
            // A 0x60000-byte file of zeros is rejected with -8.
            Assert.Equal(-8, wbfs.AddDisc(Path.Combine(dir, "junk.iso"), new ProgressIndicator(), false));
            ProgressIndicator cancelled = new ProgressIndicator { Cancel = true };
            // An add cancelled before it starts returns -2 and leaves no RNEW03 disc and no extra
            // count.
            Assert.Equal(-2, wbfs.AddDisc(Images.Iso(dir, "RNEW03", "Third"), cancelled, false));
            Assert.Equal(2, wbfs.DiscCount);
            Assert.Null(wbfs.GetDiscByCode("RNEW03"));
            wbfs.Close();
        }

        [Fact]
        public void ExtractDiscKeepsTheUsedSectors()
        {
            string dir = Images.Folder("extract");
            string iso = Images.Iso(dir, "RABC01", "First Game");
            WBFSDevice wbfs = FormatAndOpen();
            Assert.Equal(0, wbfs.AddDisc(iso, new ProgressIndicator(), false));
            string output = Path.Combine(dir, "out.iso");
            Assert.Equal(0, wbfs.ExtractDisc(output, wbfs.GetDiscByCode("RABC01"), new ProgressIndicator()));
            wbfs.Close();
            Assert.Equal(new FileInfo(iso).Length, new FileInfo(output).Length);
            // Only the game-partition sectors are compared, but the extracted file still has the
            // source's full length.
            Images.SameSectors(iso, output, Images.Used(false, false));
        }

        [Fact]
        public void ChangeDiscHeaderTrimsAndPads()
        {
            WBFSDevice wbfs = FormatAndOpen();
            Assert.Equal(0, wbfs.AddDisc(Images.Iso(Images.Folder("rename"), "RABC01", "First Game"), new ProgressIndicator(), false));
            // Code and name change together, so the old code no longer finds the disc.
            Assert.Equal(0, wbfs.ChangeDiscHeader(wbfs.GetDiscByCode("RABC01"), "New title", "ABCD99"));
            Assert.Null(wbfs.GetDiscByCode("RABC01"));
            Assert.Equal("New title", wbfs.GetDiscByCode("ABCD99").Name);

            // A 40-character name returns -14 but is still applied, cut to its first 32
            // characters.
            Assert.Equal(-14, wbfs.ChangeDiscHeader(wbfs.GetDiscByCode("ABCD99"), new string('x', 40), "ABCD99"));
            Assert.Equal(new string('x', 32), wbfs.GetDiscByCode("ABCD99").Name);
            // A 7-character code returns -15 and is cut to 6 (ABCDEF, which the next lookup uses).
            // A 2-character code returns -16 and is padded with zeros to AB0000, and the name is
            // still applied.
            Assert.Equal(-15, wbfs.ChangeDiscHeader(wbfs.GetDiscByCode("ABCD99"), "Long", "ABCDEFG"));
            Assert.Equal(-16, wbfs.ChangeDiscHeader(wbfs.GetDiscByCode("ABCDEF"), "Short", "AB"));
            Assert.Equal("Short", wbfs.GetDiscByCode("AB0000").Name);
            wbfs.Close();
        }

        [Fact]
        public void DeleteFreesTheDiscsSpace()
        {
            WBFSDevice wbfs = FormatAndOpen();
            Assert.Equal(0, wbfs.AddDisc(Images.Iso(Images.Folder("del"), "RABC01", "First Game"), new ProgressIndicator(), false));
            long free = DeviceManager.GetDrive('E').FreeSpace;
            IDisc disc = wbfs.GetDiscByCode("RABC01");
            Assert.Equal(0, disc.Delete());
            Assert.Equal(0, wbfs.DiscCount);
            // Free space grows by exactly the disc's WBFSSize, which is read from the IDisc after
            // the deletion.
            Assert.Equal(free + disc.WBFSSize, DeviceManager.GetDrive('E').FreeSpace);
            wbfs.Close();
        }

        [Fact]
        public void IOContextsLockReadAndClose()
        {
            Images.Drive('E');
            // The context opens the raw volume path with no buffering.
            IIOContext ctxt = IOManager.CreateIOContext("DEVVERIFY", "\\\\.\\E:", FileAccess.ReadWrite, FileShare.None, 0, FileMode.Open, EFileAttributes.EFA_NO_BUFFERING);
            Assert.Equal(IORet.IOR_Ok, ctxt.Result);
            // Reading before Lock returns IOR_NotLocked and a second Lock returns
            // IOR_AlreadyLocked. The read at 512 * 7 = 3584 keeps offset and length whole
            // multiples of the 512-byte sector reported below.
            Assert.Equal(IORet.IOR_NotLocked, ctxt.Read(new byte[512], 0, 512));
            Assert.Equal(IORet.IOR_Ok, ctxt.Lock());
            Assert.Equal(IORet.IOR_AlreadyLocked, ctxt.Lock());
            Assert.Equal(IORet.IOR_Ok, ctxt.Read(new byte[1024], 512 * 7, 1024));
            Assert.Equal(512u, ctxt.GetDiskGeometry().BytesPerSector);
            Assert.Equal(2L << 30, ctxt.GetPartitionInformation().PartitionLength);

            IIOContext other = IOManager.CreateIOContext("OTHER", "\\\\.\\E:", FileAccess.Read, FileShare.None, 0, FileMode.Open, 0);
            // While ctxt holds the lock, a second context on the same volume gets IOR_HandleInUse;
            // after Unlock it can lock.
            Assert.Equal(IORet.IOR_HandleInUse, other.Lock());
            Assert.Equal(IORet.IOR_Ok, ctxt.Unlock());
            Assert.Equal(IORet.IOR_Ok, other.Lock());
            Assert.Equal(IORet.IOR_Ok, other.Close());
            Assert.Equal(IORet.IOR_Ok, ctxt.Close());
            // A closed context answers reads with IOR_ContextClosed.
            Assert.Equal(IORet.IOR_ContextClosed, ctxt.Read(new byte[512], 0, 512));

            IIOContext missing = IOManager.CreateIOContext("MISSING", "\\\\.\\Q:", FileAccess.Read, FileShare.None, 0, FileMode.Open, 0);
            // A missing volume reports IOR_NativeError through Result as soon as the context is
            // created.
            Assert.Equal(IORet.IOR_NativeError, missing.Result);
        }

        [Fact]
        public void OperationManagerCountsSpaceAndClipboard()
        {
            WBFSDevice wbfs = FormatAndOpen();
            wbfs.Close();
            long free = DeviceManager.GetDrive('E').FreeSpace;
            // HasSpace accepts a size equal to the free space and refuses one byte more; a drive
            // that is not present has no space.
            Assert.True(OperationManager.HasSpace("E:\\game", free));
            Assert.False(OperationManager.HasSpace("E:\\game", free + 1));
            Assert.False(OperationManager.HasSpace("Q:\\game", 1));
            Assert.True(DeviceManager.GetDrive('E').Is(DriveFlags.WBFS));
            Assert.True(OperationManager.IsQuickOperation(OperationType.Delete));
            Assert.False(OperationManager.IsQuickOperation(OperationType.Copy));

            ManualResetEvent go = new ManualResetEvent(false);
            // The thread blocks on go, so it is still alive when OnOperationStart counts it as
            // active. Releasing and joining it before OnOperationEnd lets the active count fall
            // back.
            Operation op = new Operation(1) { AsyncThread = new Thread(() => go.WaitOne()) };
            Operation started = null, ended = null;
            OperationEventDelegate onStart = o => started = o, onEnd = o => ended = o;
            OperationManager.OperationStart += onStart;
            OperationManager.OperationEnd += onEnd;
            // Counts are checked as differences because OperationManager is static and may already
            // hold operations.
            int count = OperationManager.GetOperationCount(), active = OperationManager.GetActiveOperationCount();
            op.AsyncThread.Start();
            OperationManager.OnOperationStart(op);
            Assert.Same(op, started);
            Assert.Equal(count + 1, OperationManager.GetOperationCount());
            Assert.Equal(active + 1, OperationManager.GetActiveOperationCount());
            go.Set();
            op.AsyncThread.Join();
            OperationManager.OnOperationEnd(op);
            Assert.Same(op, ended);
            Assert.Equal(active, OperationManager.GetActiveOperationCount());
            // The events are static, so the handlers are detached to keep them from firing into
            // later tests.
            OperationManager.OperationStart -= onStart;
            OperationManager.OperationEnd -= onEnd;

            string[] clipboard = null;
            ClipboardChangedDelegate onClipboard = c => clipboard = c;
            OperationManager.ClipboardChanged += onClipboard;
            // Two windows join the chain, and the checks below expect the stored successor to be 5
            // afterwards.
            OperationManager.StartClipboardMonitoring(new IntPtr(5));
            OperationManager.StartClipboardMonitoring(new IntPtr(7));
            // After 0x308, ClipboardChanged should have delivered a non-null array, which is
            // checked at the end.
            OperationManager.ProcessSystemMessage(0x308, IntPtr.Zero, IntPtr.Zero);
            // Another window leaving the chain is passed on; only our successor leaving replaces it.
            FieldInfo next = typeof(OperationManager).GetField("nextMonitor", BindingFlags.NonPublic | BindingFlags.Static);
            // wParam 9 is not the stored successor, so the successor stays 5. wParam 5 is the
            // successor, so it becomes the lParam 3.
            OperationManager.ProcessSystemMessage(0x30D, new IntPtr(9), new IntPtr(3));
            Assert.Equal(new IntPtr(5), next.GetValue(null));
            OperationManager.ProcessSystemMessage(0x30D, new IntPtr(5), new IntPtr(3));
            Assert.Equal(new IntPtr(3), next.GetValue(null));
            OperationManager.StopClipboardMonitoring();
            OperationManager.ClipboardChanged -= onClipboard;
            Assert.NotNull(clipboard);
        }
    }
}
