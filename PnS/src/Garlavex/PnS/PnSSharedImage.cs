/*
 * Maps a shared process-data image into this process and reads and writes it. The driver exports
 * the image as a named section on Windows or as a device node on Linux. Map picks the platform
 * path and, once per process, checks that the managed Header marshals to the agreed 224-byte
 * layout; it then checks the live header's Size and Version and disposes the mapping if either
 * differs. Every accessor re-reads the header on each call and clamps its area offsets and lengths
 * before touching the view, so copies stay inside SharedMemorySize. Writes set the OutputDirty
 * word after a memory barrier, and Dispose releases whatever the active platform path acquired.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading;

namespace Garlavex.PnS
{
    /// <summary>
    /// 进程间共享的过程数据映像.
    ///
    ///  The header layout must stay byte-for-byte compatible with GarlavexRT_PnS_Shared.h.
    /// </summary>
    internal sealed class PnSSharedImage : IDisposable
    {
        /// <summary>
        /// Native object-manager path of the section, opened case-insensitively through
        /// NtOpenSection in Map.
        /// </summary>
        internal const string SectionName = @"\Device\GarlavexRT_PnS_GlobalIO";
        internal const uint SharedMemoryVersion = 0x00010000;
        /// <summary>
        /// Upper bound for each of the input and output areas; SharedMemorySize reserves room for
        /// both after the header, and ClampIo caps header lengths to this value.
        /// </summary>
        internal const uint MaxIoData = 1440;
        // 输入 (CPM) 映像: 负载自偏移 4 起, 末尾 1 B IOCS.
        private const int CpmSlot1DataOffset = 4;
        /// <summary>
        /// Number of leading input-area bytes that ReadControllerIops returns. Together with
        /// CpmSlot1DataOffset it is also the prefix that ResolveCpmPayloadOffset skips; both are 4,
        /// so the input payload starts at byte 4.
        /// </summary>
        private const int CpmMaxIoxsPrefix = 4;
        /// <summary>
        /// Input payload length excludes this last byte: an input area of 20 bytes gives 20 - 4 - 1
        /// = 15 payload bytes.
        /// </summary>
        private const int CpmTrailingIoxs = 1;
        // 输出 (PPM) 映像: 负载自偏移 3 起.
        internal const int PpmSlot1DataOffset = 3;
        // Header 的总字节数.
        private const int HeaderSize = 224;
        // Header.OutputDirty 的字节偏移.
        private const int HeaderOutputDirtyOffset = 148;
        // 布局核对哨兵: 写入偏移 HeaderOutputDirtyOffset 的 4 B 区, 经 Header.OutputDirty 字段读回, 若与字段偏移不一致则读回值不会是本哨兵.
        private const uint LayoutProbeSentinel = 0x5A5A5A5A;
        /// <summary>
        /// Windows native calls used only on the Windows path of Map and Dispose; Map treats any
        /// non-zero status as failure.
        /// </summary>
        [DllImport("ntdll.dll", EntryPoint = "NtOpenSection")]
        private static extern int NtOpenSection(out IntPtr sectionHandle, uint desiredAccess, ref ObjectAttributes objectAttributes);

        [DllImport("ntdll.dll", EntryPoint = "NtMapViewOfSection")]
        private static extern int NtMapViewOfSection(
            IntPtr sectionHandle,
            IntPtr processHandle,
            ref IntPtr baseAddress,
            IntPtr zeroBits,
            IntPtr commitSize,
            out ulong sectionOffset,
            ref ulong viewSize,
            uint inheritDisposition,
            uint allocationType,
            uint protect);

        [DllImport("ntdll.dll", EntryPoint = "NtUnmapViewOfSection")]
        private static extern int NtUnmapViewOfSection(IntPtr processHandle, IntPtr baseAddress);

        [DllImport("ntdll.dll", EntryPoint = "NtClose")]
        private static extern int NtClose(IntPtr handle);

        /// <summary>
        /// Linux calls; SetLastError lets Marshal.GetLastWin32Error return errno after a failed
        /// open or mmap.
        /// </summary>
        [DllImport("libc", SetLastError = true)]
        private static extern int open(string path, int flags);

        [DllImport("libc", SetLastError = true)]
        private static extern IntPtr mmap(IntPtr address, ulong length, int protection, int flags, int fd, long offset);

        [DllImport("libc", SetLastError = true)]
        private static extern int munmap(IntPtr address, ulong length);

        [DllImport("libc", SetLastError = true)]
        private static extern int close(int fd);

        // Linux 设备节点 /dev/darrart_pns: open O_RDWR | O_CLOEXEC, mmap 读写共享.
        private const int O_RDWR = 0x0002;
        private const int O_CLOEXEC = 0x00080000;
        private const int PROT_READ = 0x1;
        private const int PROT_WRITE = 0x2;
        private const int MAP_SHARED = 0x1;
        /// <summary>
        /// mmap signals failure with (void*)-1 rather than null, so MapLinuxDevice compares against
        /// this value.
        /// </summary>
        private static readonly IntPtr MapFailed = new IntPtr(-1);
        // libc errno 值 (Linux / glibc): 用于对 open(2)/mmap(2) 失败给出可读诊断.
        private const int EPERM = 1;
        private const int ENOENT = 2;
        private const int EINTR = 4;
        private const int ENXIO = 6;
        private const int ENOMEM = 12;
        private const int EACCES = 13;
        private const int EBUSY = 16;
        private const int ENODEV = 19;
        private const int EINVAL = 22;
        private const int ENOSYS = 38;

        // 一份一次
        private static bool _layoutVerified;

        /// <summary>
        /// Section handle on Windows; it stays zero on Linux, which is how Dispose knows whether
        /// NtClose is needed.
        /// </summary>
        private IntPtr _section;
        /// <summary>
        /// Base of the mapped view; it is non-zero exactly while mapped, and every read and write
        /// addresses the image as an offset from it.
        /// </summary>
        private IntPtr _view;
        private bool _disposed;
        /// <summary>
        /// Device file descriptor on Linux, -1 otherwise; Dispose uses it to choose munmap over
        /// NtUnmapViewOfSection.
        /// </summary>
        private int _linuxFd = -1;

        internal bool IsMapped
        {
            get { return _view != IntPtr.Zero; }
        }

        internal static uint SharedMemorySize
        {
            // Header bytes plus the two data areas: 224 + 2 × 1440 = 3104 bytes, the length mapped
            // on Linux and the bound for every offset check.
            get { return (uint)Marshal.SizeOf(typeof(Header)) + 2 * MaxIoData; }
        }

        internal void Map()
        {
            // A second Map on a mapped instance does nothing, so the existing view and handle are
            // not overwritten.
            if (IsMapped)
            {
                return;
            }

            if (!PnSNativeLibrary.IsWindows)
            {
                MapLinux();
                return;
            }

            // Runs before anything is opened, so a managed/native layout mismatch fails without
            // acquiring a handle.
            if (!_layoutVerified)
            {
                VerifyLayoutContract();
                _layoutVerified = true;
            }

            UnicodeString un;
            // UNICODE_STRING lengths are in bytes: Length excludes the terminator, and
            // MaximumLength adds room for it.
            un.Length = (ushort)(SectionName.Length * 2);
            un.MaximumLength = (ushort)((SectionName.Length + 1) * 2);
            un.Buffer = Marshal.StringToHGlobalUni(SectionName);

            ObjectAttributes oa;
            oa.Length = (uint)Marshal.SizeOf(typeof(ObjectAttributes));
            oa.RootDirectory = IntPtr.Zero;
            // The name structure must live in unmanaged memory because ObjectAttributes carries
            // only a pointer to it; the finally block frees it and the string buffer.
            oa.ObjectName = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(UnicodeString)));
            oa.Attributes = 0x40; // OBJ_CASE_INSENSITIVE
            oa.SecurityDescriptor = IntPtr.Zero;
            oa.SecurityQualityOfService = IntPtr.Zero;
            Marshal.StructureToPtr(un, oa.ObjectName, false);

            try
            {
                IntPtr h;
                // If this fails nothing has been acquired yet, so the exception is thrown
                // directly.
                int s = NtOpenSection(out h, 0x0004 | 0x0002, ref oa);
                if (s != 0)
                {
                    throw new InvalidOperationException(
                        "过程数据通道打开失败 NTSTATUS=0x" + s.ToString("X8") + " (驱动未加载 / 非管理员 / 服务未启动)");
                }

                IntPtr baseAddr = IntPtr.Zero;
                ulong size = 0;
                ulong offset = 0;
                // A zero base and a zero size let the system choose the address and map the whole
                // section; the pseudo-handle -1 names the current process.
                s = NtMapViewOfSection(h, new IntPtr(-1), ref baseAddr, IntPtr.Zero, IntPtr.Zero, out offset, ref size, 2 /* ViewUnmap */, 0, 0x04 /* PAGE_READWRITE */);
                if (s != 0 || baseAddr == IntPtr.Zero)
                {
                    NtClose(h);
                    throw new InvalidOperationException(
                        "过程数据通道映射失败 NTSTATUS=0x" + s.ToString("X8"));
                }

                // A reported size of zero is accepted. A section smaller than the contract is
                // unmapped and closed before throwing, so its handle is not kept.
                if (size != 0 && size < SharedMemorySize)
                {
                    NtUnmapViewOfSection(new IntPtr(-1), baseAddr);
                    NtClose(h);
                    throw new InvalidOperationException(
                        "过程数据通道尺寸不符: 实际 " + size.ToString() + " < 契约 " + SharedMemorySize.ToString());
                }

                // The handle and view are stored, and _disposed is reset, before ValidateHeader
                // runs, so that its Dispose call can release them on a mismatch.
                _section = h;
                _view = baseAddr;
                _disposed = false;
                ValidateHeader();
            }
            finally
            {
                Marshal.FreeHGlobal(un.Buffer);
                Marshal.FreeHGlobal(oa.ObjectName);
            }
        }

        // Linux: 打开设备节点 /dev/darrart_pns + mmap 获取过程映像视图.
        // 错误时落可读诊断 (errno + 错误类型, 含内核 EBUSY 专属门).
        private void MapLinux()
        {
            if (!_layoutVerified)
            {
                VerifyLayoutContract();
                _layoutVerified = true;
            }

            int fd = OpenLinuxDevice();
            // On an mmap failure MapLinuxDevice closes fd itself. The fields are assigned only
            // after both calls succeed, so a later ValidateHeader failure is released by Dispose
            // through munmap and close.
            IntPtr view = MapLinuxDevice(fd);
            _linuxFd = fd;
            _view = view;
            _disposed = false;
            ValidateHeader();
        }

        // open(2) 失败时抛可读诊断 (含内核 EBUSY 专属门).
        private static int OpenLinuxDevice()
        {
            const string node = PnSNativeLibrary.LinuxDeviceNode;
            int fd;
            int errorCode;
            // A signal-interrupted open is retried; any other errno leaves the loop.
            do
            {
                // O_CLOEXEC keeps the descriptor from being inherited across exec.
                fd = open(node, O_RDWR | O_CLOEXEC);
                if (fd >= 0)
                {
                    return fd;
                }
                errorCode = Marshal.GetLastWin32Error();
            }
            while (errorCode == EINTR);

            // EBUSY gets its own exception type so callers can tell an occupied image apart from
            // other open failures.
            if (errorCode == EBUSY)
            {
                throw new PnSKernelBusyException(node);
            }

            throw new InvalidOperationException(
                "打开过程数据设备节点 " + node + " 失败: errno " + errorCode
                + " (" + ErrnoText(errorCode) + "); 请确认 darrart_pns 模块已加载且当前用户在 garlavex-pns 组内");
        }

        // mmap(2) 失败时抛可读诊断.
        private static IntPtr MapLinuxDevice(int fd)
        {
            ulong length = SharedMemorySize;
            // MAP_SHARED with file offset 0, so stores reach the device's shared pages; the length
            // is exactly SharedMemorySize.
            IntPtr addr = mmap(IntPtr.Zero, length, PROT_READ | PROT_WRITE, MAP_SHARED, fd, 0);
            if (addr == MapFailed)
            {
                int errorCode = Marshal.GetLastWin32Error();
                // The descriptor is closed here because the caller has not stored it yet.
                close(fd);
                if (errorCode == EBUSY)
                {
                    throw new PnSKernelBusyException(PnSNativeLibrary.LinuxDeviceNode);
                }

                throw new InvalidOperationException(
                    "映射过程映像 " + length.ToString() + " 字节失败: errno " + errorCode
                    + " (" + ErrnoText(errorCode) + ")");
            }

            return addr;
        }

        // Linux errno 表 (open(2)/mmap(2) 失败常见项) 的可读文本.
        private static string ErrnoText(int errno)
        {
            switch (errno)
            {
                case EPERM: return "EPERM 操作不被允许";
                case ENOENT: return "ENOENT 设备节点不存在 (darrart_pns 模块未加载)";
                case EINTR: return "EINTR 被信号中断";
                case ENXIO: return "ENXIO 设备不存在或未就绪";
                case ENOMEM: return "ENOMEM 内存不足";
                case EACCES: return "EACCES 权限不足 (当前用户需在 garlavex-pns 组)";
                case EBUSY: return "EBUSY 已有另一份过程映像映射占用";
                case ENODEV: return "ENODEV 设备未就绪 (驱动共享页未分配)";
                case EINVAL: return "EINVAL 参数不符契约 (映射长度 / 标志)";
                case ENOSYS: return "ENOSYS 系统不支持该操作";
                default: return "见 Linux errno 表";
            }
        }

        internal Header ReadHeader()
        {
            EnsureMapped();
            // The header is read into a managed struct on each call, so each caller sees the view
            // as it was at that moment.
            Header header = (Header)Marshal.PtrToStructure(_view, typeof(Header));

            // Lengths are capped at 1440 and offsets at 3104, so later sums such as offset +
            // length stay at most 4544 and cannot wrap a uint. For example, a header length of
            // 5000 reads back as 1440.
            header.InputAreaLength = ClampIo(header.InputAreaLength);
            header.OutputAreaLength = ClampIo(header.OutputAreaLength);
            header.InputAreaOffset = ClampOffset(header.InputAreaOffset);
            header.OutputAreaOffset = ClampOffset(header.OutputAreaOffset);
            return header;
        }

        internal bool Connected
        {
            // Each of these properties re-reads and clamps the whole header.
            get { return ReadHeader().Connected != 0; }
        }

        internal bool LinkUp
        {
            get { return ReadHeader().LinkUp != 0; }
        }

        internal byte[] ReadControllerIops()
        {
            Header h = ReadHeader();
            byte[] input = CopyArea(h.InputAreaOffset, h.InputAreaLength);
            // Returns up to the first 4 bytes of the input area: a 2-byte area gives 2 bytes, and
            // an empty area gives an empty array.
            int count = input.Length < CpmMaxIoxsPrefix ? input.Length : CpmMaxIoxsPrefix;
            if (count <= 0)
            {
                return Array.Empty<byte>();
            }

            byte[] result = new byte[count];
            Buffer.BlockCopy(input, 0, result, 0, count);
            return result;
        }

        internal uint DriverState
        {
            get { return ReadHeader().State; }
        }

        internal ulong LastError
        {
            get { return ReadHeader().LastError; }
        }

        internal byte[] ReadFromPlc(int payloadLength)
        {
            EnsureMapped();
            // The pointer refers to the live view; payloadLength > 0 replaces the length derived
            // from the header.
            if (!TryGetLivePayload(output: false, payloadLength: payloadLength, pointer: out IntPtr src, byteCount: out int length))
            {
                // The header is read again only to build the message, so the values shown come
                // from this second read.
                Header h = ReadHeader();
                throw new InvalidOperationException(
                    "过程数据区窗口越界 offset=" + h.InputAreaOffset.ToString()
                    + " length=" + h.InputAreaLength.ToString());
            }

            byte[] payload = new byte[length];
            if (length > 0)
            {
                // Copies out of the view, so the returned array no longer depends on the mapping.
                Marshal.Copy(src, payload, 0, length);
            }

            return payload;
        }

        // 从输出映像读回上次写入的负载.
        internal byte[] ReadToPlcShadow(int payloadLength)
        {
            Header h = ReadHeader();
            uint outputLength = h.OutputAreaLength;
            uint outputOffset = h.OutputAreaOffset;

            // An area no longer than the 3-byte prefix holds no payload, and payloadLength is
            // ignored in that case.
            if (outputLength <= PpmSlot1DataOffset)
            {
                return Array.Empty<byte>();
            }

            uint payloadOnlyLength = outputLength - PpmSlot1DataOffset;
            // Example: an output area of 13 bytes gives 10 payload bytes starting at
            // OutputAreaOffset + 3. A positive payloadLength replaces the 10, and CopyArea throws
            // if that runs past the image.
            uint length = payloadLength > 0 ? (uint)payloadLength : payloadOnlyLength;
            return CopyArea(outputOffset + PpmSlot1DataOffset, length);
        }

        internal void WriteToPlc(int offset, byte[] data, int payloadLength)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }

            Header h = ReadHeader();
            uint outputLength = h.OutputAreaLength;
            uint outputOffset = h.OutputAreaOffset;
            // Same payload window as ReadToPlcShadow: the output area minus its 3-byte prefix, or
            // 0.
            uint payloadOnlyLength = outputLength > PpmSlot1DataOffset
                ? outputLength - PpmSlot1DataOffset
                : 0U;
            uint length = payloadLength > 0 ? (uint)payloadLength : payloadOnlyLength;
            // offset may equal length, which allows an empty write at the end of the window.
            if (offset < 0 || (uint)offset > length)
            {
                throw new ArgumentOutOfRangeException("offset");
            }

            int toWrite = data.Length;
            // Data past the window is cut off: with length 10, offset 8 and 4 data bytes, only 2
            // bytes are written.
            if ((uint)(offset + toWrite) > length)
            {
                toWrite = (int)length - offset;
            }

            if (toWrite < 0)
            {
                toWrite = 0;
            }

            // Throws only when non-empty data has no byte that fits, e.g. offset 10 with length
            // 10. An empty array falls through and still sets the dirty flag.
            if (toWrite <= 0 && data.Length != 0)
            {
                throw new ArgumentOutOfRangeException("data",
                    "地址越界: 偏移 " + offset.ToString() + " + 长度 " + data.Length.ToString()
                    + " 超出过程映像区 " + length.ToString() + " 字节");
            }

            ulong payloadAddress = outputOffset + PpmSlot1DataOffset;
            ulong endAddress = payloadAddress + (ulong)offset + (ulong)toWrite;
            // A second bound against the whole image, since a positive payloadLength can make the
            // window longer than the output area.
            if (toWrite > 0 && endAddress > SharedMemorySize)
            {
                throw new ArgumentOutOfRangeException("data",
                    "过程数据区窗口越界 offset=" + (outputOffset + PpmSlot1DataOffset + offset).ToString()
                    + " length=" + toWrite.ToString());
            }

            if (toWrite > 0)
            {
                IntPtr destination = IntPtr.Add(_view, (int)outputOffset + PpmSlot1DataOffset + offset);
                Marshal.Copy(data, 0, destination, toWrite);
            }

            // The barrier orders the payload stores before the flag store, so a reader that sees
            // OutputDirty = 1 also sees the new bytes.
            Thread.MemoryBarrier();
            // Writes the flag at raw byte offset 148 instead of marshalling the whole header,
            // which is why VerifyLayoutContract checks that this offset is Header.OutputDirty.
            Marshal.WriteInt32(_view, HeaderOutputDirtyOffset, 1);
        }

        // 布局核对: Header 的尺寸与 OutputDirty 偏移须与 GarlavexRT_PnS_Shared.h 一致, 任一漂移均抛出.
        private static void VerifyLayoutContract()
        {
            // 头尺度 = 契约 C 结构实际尺度.
            int headerSize = Marshal.SizeOf(typeof(Header));
            if (headerSize != HeaderSize)
            {
                throw new InvalidOperationException(
                    "过程数据通道头布局契约不符: Marshal.SizeOf(Header)=" + headerSize.ToString()
                    + ", 契约 " + HeaderSize.ToString() + " B (权威: GarlavexRT_PnS_Shared.h)");
            }

            // OutputDirty 成员偏移 = 契约.
            IntPtr probe = Marshal.AllocHGlobal(HeaderSize);
            try
            {
                // Zeroing first means OutputDirty reads 0, not leftover memory, if the field sits
                // anywhere other than byte 148.
                Marshal.Copy(new byte[HeaderSize], 0, probe, HeaderSize);
                Marshal.WriteInt32(probe, HeaderOutputDirtyOffset, unchecked((int)LayoutProbeSentinel));
                Header onProbe = (Header)Marshal.PtrToStructure(probe, typeof(Header));
                if (onProbe.OutputDirty != LayoutProbeSentinel)
                {
                    throw new InvalidOperationException(
                        "过程数据通道头布局契约不符: 偏移 " + HeaderOutputDirtyOffset.ToString()
                        + " 的哨兵经 Header.OutputDirty 读回 0x" + onProbe.OutputDirty.ToString("X8")
                        + " (期望 0x" + LayoutProbeSentinel.ToString("X8")
                        + "); Header 与 GarlavexRT_PnS_Shared.h 布局已不同源");
                }
            }
            finally
            {
                Marshal.FreeHGlobal(probe);
            }
        }

        public void Dispose()
        {
            // Repeated calls return early. Map clears the flag again, so an instance can be mapped
            // again after Dispose.
            if (_disposed)
            {
                return;
            }

            _disposed = true;

            if (_view != IntPtr.Zero)
            {
                // The descriptor, not a platform check, decides how the view is released.
                if (_linuxFd >= 0)
                {
                    munmap(_view, SharedMemorySize);
                }
                else
                {
                    NtUnmapViewOfSection(new IntPtr(-1), _view);
                }
                _view = IntPtr.Zero;
            }

            if (_section != IntPtr.Zero)
            {
                NtClose(_section);
                _section = IntPtr.Zero;
            }

            if (_linuxFd >= 0)
            {
                // Closed after munmap, the reverse of the order in which they were acquired.
                close(_linuxFd);
                _linuxFd = -1;
            }
        }

        /// <summary>
        /// Hands out a raw pointer into the live view instead of a copy, so reads through it see
        /// later driver updates. Every unmapped or out-of-range case returns false instead of
        /// throwing.
        /// </summary>
        internal bool TryGetLivePayload(bool output, int payloadLength, out IntPtr pointer, out int byteCount)
        {
            pointer = IntPtr.Zero;
            byteCount = 0;
            if (!IsMapped)
            {
                return false;
            }

            Header h = ReadHeader();
            uint area;
            uint areaOffset;
            int headerPad;
            if (output)
            {
                areaOffset = h.OutputAreaOffset;
                area = h.OutputAreaLength;
                headerPad = PpmSlot1DataOffset;
            }
            else
            {
                areaOffset = h.InputAreaOffset;
                area = h.InputAreaLength;
                // 输入映像: 负载偏移由 ResolveCpmPayloadOffset 给出, 末尾 1 B IOCS; payloadLength>0 时覆盖解出的负载长度.
                if (areaOffset + area > SharedMemorySize)
                {
                    // Checked before CopyArea, which would throw instead of returning false.
                    return false;
                }

                // The input area is copied only to measure its length; the resolved prefix is 4,
                // or 0 when the area is shorter than 4 bytes.
                headerPad = ResolveCpmPayloadOffset(CopyArea(areaOffset, area));
                // An empty area falls through and is rejected by the length check below.
                if (headerPad == 0 && area > 0)
                {
                    return false;
                }
            }

            int trailingIocs = output ? 0 : CpmTrailingIoxs;
            // Example: an input area of 5 bytes is rejected (5 <= 4 + 1), and so is an output area
            // of 3 bytes (3 <= 3).
            if (area <= (uint)(headerPad + trailingIocs))
            {
                return false;
            }

            uint payloadLen = area - (uint)headerPad - (uint)trailingIocs;
            uint length = payloadLength > 0 ? (uint)payloadLength : payloadLen;
            long address = areaOffset + headerPad;
            // With a positive payloadLength the window is bounded only by the whole image, not by
            // the area.
            if (address < 0 || address + length > SharedMemorySize)
            {
                return false;
            }

            pointer = IntPtr.Add(_view, (int)address);

            byteCount = (int)length;
            return pointer != IntPtr.Zero;
        }

        private void EnsureMapped()
        {
            if (_view == IntPtr.Zero)
            {
                throw new InvalidOperationException("过程映像未映射");
            }
        }

        // 头 Size 或 Version 与契约不符时解除映射并抛出.
        private void ValidateHeader()
        {
            Header head = (Header)Marshal.PtrToStructure(_view, typeof(Header));
            // Size is compared with 3104, so a header reporting any other total size fails here.
            if (head.Size != SharedMemorySize)
            {
                // Dispose releases the view and the handle or descriptor that the caller stored
                // before this check.
                Dispose();
                throw new InvalidOperationException(
                    "过程数据通道头 Size 不符: 实际 " + head.Size.ToString()
                    + ", 契约 " + SharedMemorySize.ToString());
            }

            if (head.Version != SharedMemoryVersion)
            {
                Dispose();
                throw new InvalidOperationException(
                    "过程数据通道头 Version 不符: 实际 0x" + head.Version.ToString("X8"));
            }
        }

        // 输入映像的负载偏移; 映像短于前缀时返回 0 (无效).
        private static int ResolveCpmPayloadOffset(byte[] cSdu)
        {
            // Both constants are 4, so the result is 4 for any area of at least 4 bytes.
            int payloadOffset = Math.Min(CpmSlot1DataOffset, CpmMaxIoxsPrefix);
            if (payloadOffset > cSdu.Length)
            {
                payloadOffset = 0;
            }

            return payloadOffset;
        }

        private byte[] CopyArea(uint offset, uint length)
        {
            // Callers pass offsets derived from clamped header fields, so offset + length does not
            // wrap here.
            if (offset + length > SharedMemorySize)
            {
                throw new InvalidOperationException(
                    "过程数据区窗口越界 offset=" + offset.ToString()
                    + " length=" + length.ToString());
            }

            byte[] buffer = new byte[length];
            if (length > 0)
            {
                Marshal.Copy(IntPtr.Add(_view, (int)offset), buffer, 0, (int)length);
            }

            return buffer;
        }

        private static uint ClampIo(uint length)
        {
            if (length <= MaxIoData)
            {
                return length;
            }

            // 防溢出
            return MaxIoData;
        }

        private static uint ClampOffset(uint offset)
        {
            // An offset past the image becomes 3104, so any non-empty area there then fails the
            // bounds checks instead of pointing outside the view.
            if (offset <= SharedMemorySize)
            {
                return offset;
            }

            return SharedMemorySize;
        }

        /// <summary>
        /// Managed mirror of the shared header in default sequential layout. Its parts are eight
        /// 4-byte fields (32 B), twelve 8-byte counters (96 B), eight 4-byte area and flag fields
        /// (32 B) and an eight-entry counter array (64 B), 224 bytes in all. Every 8-byte field
        /// starts on an 8-byte offset, so no padding is added.
        /// </summary>
        internal struct Header
        {
            internal uint Size;
            internal uint Version;
            internal uint IoSourceIndex;
            internal uint Reserved;
            internal uint State;
            internal uint LinkUp;
            internal uint Connected;
            internal uint ActiveIocrCount;
            internal ulong Heartbeat;
            internal ulong CycleCounter;
            internal ulong LastError;
            internal ulong RxFrames;
            internal ulong TxFrames;
            internal ulong RxRtFrames;
            internal ulong TxRtFrames;
            internal ulong DroppedFrames;
            internal ulong InvalidFrames;
            internal ulong WatchdogTrips;
            internal ulong LastRxTsc;
            internal ulong LastTxTsc;
            /// <summary>
            /// Area offsets count from the start of the view, header included, which is why
            /// CopyArea adds them directly to _view.
            /// </summary>
            internal uint InputAreaOffset;
            internal uint InputAreaLength;
            internal uint OutputAreaOffset;
            internal uint OutputAreaLength;
            internal uint InputValid;
            /// <summary>
            /// Byte offset 128 + 5 × 4 = 148, matching HeaderOutputDirtyOffset.
            /// </summary>
            internal uint OutputDirty;
            internal uint IocrActive;
            internal uint IocrHealthy;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            internal ulong[] CpmCycleCounter;
        }

        /// <summary>
        /// Mirrors the native OBJECT_ATTRIBUTES; Map sets Length to its marshalled size.
        /// </summary>
        private struct ObjectAttributes
        {
            internal uint Length;
            internal IntPtr RootDirectory;
            internal IntPtr ObjectName;
            internal uint Attributes;
            internal IntPtr SecurityDescriptor;
            internal IntPtr SecurityQualityOfService;
        }

        /// <summary>
        /// Mirrors the native UNICODE_STRING; the byte counts exclude or include the terminator as
        /// Map sets them.
        /// </summary>
        private struct UnicodeString
        {
            internal ushort Length;
            internal ushort MaximumLength;
            internal IntPtr Buffer;
        }
    }

    // 设备节点的过程映像已被另一份映射占用时 (EBUSY) 抛出.
    internal sealed class PnSKernelBusyException : InvalidOperationException
    {
        /// <summary>
        /// Raised for EBUSY from both open and mmap, carrying the device node path in its message.
        /// </summary>
        internal PnSKernelBusyException(string deviceNode)
            : base("内核拒绝实时通道: " + deviceNode
                + " 的过程映像已被另一份映射占用 (mmap EBUSY); 本进程实时门已放行"
                + " — Linux 跨进程唯一性由内核单映射门裁决, 请先断开另一个进程的实时连接")
        {
        }
    }
}
