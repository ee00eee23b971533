/*
 * Gives byte-addressed, typed access to a device's process data areas, plus change notification
 * for a whole input struct, and hands the byte encoding to native functions.
 * ProcessDataArrayInstance picks a byte offset through its indexer. Its typed accessors then read
 * or write 1, 2, 4 or 8 bytes on the owning RallaNo and decode or encode them through
 * ProcessDataCodec; ProcessDataBitView reads single bits of the same byte.
 * InputProcessDataInstance<T> reads a whole struct through the owner's ProcessData and keeps the
 * latest copy under a lock. Given a callback, it polls on a background thread and raises the
 * callback whenever a field-by-field comparison finds a change. ProcessDataCodec binds its native
 * entries lazily, after its static constructor installs the library resolver, and
 * VerifyOrdinalTable checks a def text against its alias-to-symbol table.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;

namespace Garlavex.PnS
{
    /// <summary>
    /// An unindexed root, built with index -1, only serves to pick a byte through the indexer, and
    /// every data accessor on it throws. The isOutput flag sets both direction and area. Output
    /// instances read and write RallaNo.AddressKind.Input and may be written; input instances read
    /// RallaNo.AddressKind.Output and are read-only. Every accessor does a fresh read or write on
    /// the owner, and nothing is cached.
    /// </summary>
    public sealed class ProcessDataArrayInstance
    {
        private readonly RallaNo _owner;
        private readonly bool _isOutput;
        /// <summary>
        /// -1 marks the unindexed root; otherwise it is the starting byte offset, 0 to 65535, of
        /// every read and write.
        /// </summary>
        private readonly int _index;

        internal ProcessDataArrayInstance(RallaNo owner, bool isOutput)
            : this(owner, isOutput, -1)
        {
        }

        private ProcessDataArrayInstance(RallaNo owner, bool isOutput, int index)
        {
            _owner = owner ?? throw new ArgumentNullException(nameof(owner));
            _isOutput = isOutput;
            _index = index;
        }

        /// <summary>
        /// Returns a new instance that shares owner and direction. The index is absolute because
        /// the receiver's own index is ignored, so root[3][5] addresses byte 5, not 8. Only the
        /// starting byte is range-checked; a multi-byte accessor spans the bytes after it.
        /// </summary>
        public ProcessDataArrayInstance this[int index]
        {
            get
            {
                if (index < 0 || index > 65535)
                {
                    throw new ArgumentOutOfRangeException(nameof(index));
                }

                return new ProcessDataArrayInstance(_owner, _isOutput, index);
            }
        }

        public byte Content
        {
            get
            {
                EnsureIndexed();
                // Output instances read the AddressKind.Input area, the same area the setter
                // writes, so a byte written through Content reads back through Content.
                var area = _isOutput ? RallaNo.AddressKind.Input : RallaNo.AddressKind.Output;
                var rc = _owner.ReadLinearAreaInternal(area, _index, 1, out var data);
                // Anything other than rc 0 with exactly one byte counts as failure, so a short or
                // missing read never turns into a default value.
                if (rc != 0 || data == null || data.Length != 1)
                {
                    throw new InvalidOperationException(
                        "读取 " + (_isOutput ? "Q" : "I") + " 区过程数据字节失败: index=" + _index +
                        ", rc=" + rc);
                }

                return data[0];
            }
            set
            {
                EnsureIndexed();
                // EnsureIndexed runs first, so an unindexed root reports the missing index before
                // the direction check rejects input instances.
                if (!_isOutput)
                {
                    throw new InvalidOperationException("ProcessData.In 对应 I 区 (控制器→设备)，只允许读取");
                }

                var rc = _owner.WriteLinearAreaInternal(RallaNo.AddressKind.Input, _index, new[] { value });
                if (rc != 0)
                {
                    throw new InvalidOperationException(
                        "写入 Q 区过程数据字节失败: index=" + _index + ", rc=" + rc);
                }
            }
        }

        public short AsInt16
        {
            // Reads two bytes from the index, in whatever byte order the native codec uses. The
            // unchecked cast only reinterprets bits: raw 0xFFFF gives -1, and the setter turns -1
            // back into 0xFFFF.
            get => unchecked((short)ProcessDataCodec.ReadUInt16(ReadRaw(2), 0));
            set
            {
                // The whole encoded buffer goes out in a single WriteRaw call, not byte by byte.
                var data = new byte[2];
                ProcessDataCodec.WriteUInt16(unchecked((ushort)value), data, 0);
                WriteRaw(data);
            }
        }

        public int AsInt32
        {
            // Same pattern as AsInt16 over four bytes: raw 0x80000000 reads as int.MinValue.
            get => unchecked((int)ProcessDataCodec.ReadUInt32(ReadRaw(4), 0));
            set
            {
                var data = new byte[4];
                ProcessDataCodec.WriteUInt32(unchecked((uint)value), data, 0);
                WriteRaw(data);
            }
        }

        public ushort AsUInt16
        {
            get => ProcessDataCodec.ReadUInt16(ReadRaw(2), 0);
            set
            {
                var data = new byte[2];
                ProcessDataCodec.WriteUInt16(value, data, 0);
                WriteRaw(data);
            }
        }

        public uint AsUInt32
        {
            get => ProcessDataCodec.ReadUInt32(ReadRaw(4), 0);
            set
            {
                var data = new byte[4];
                ProcessDataCodec.WriteUInt32(value, data, 0);
                WriteRaw(data);
            }
        }

        public float AsFloat
        {
            // The four bytes are decoded by the native f32 reader; the setter fills a fresh
            // four-byte buffer through the native f32 writer.
            get => ProcessDataCodec.ReadSingle(ReadRaw(4), 0);
            set
            {
                var data = new byte[4];
                ProcessDataCodec.WriteSingle(value, data, 0);
                WriteRaw(data);
            }
        }

        public double AsDouble
        {
            get => ProcessDataCodec.ReadDouble(ReadRaw(8), 0);
            set
            {
                var data = new byte[8];
                ProcessDataCodec.WriteDouble(value, data, 0);
                WriteRaw(data);
            }
        }

        public sbyte AsInt8
        {
            // Goes through Content, so it is a single one-byte read or write; raw 0x80 reads as
            // -128.
            get => unchecked((sbyte)Content);
            set => Content = unchecked((byte)value);
        }

        public byte AsUInt8
        {
            get => Content;
            set => Content = value;
        }

        public long AsInt64
        {
            get => unchecked((long)ProcessDataCodec.ReadUInt64(ReadRaw(8), 0));
            set
            {
                var data = new byte[8];
                ProcessDataCodec.WriteUInt64(unchecked((ulong)value), data, 0);
                WriteRaw(data);
            }
        }

        public ulong AsUInt64
        {
            get => ProcessDataCodec.ReadUInt64(ReadRaw(8), 0);
            set
            {
                var data = new byte[8];
                ProcessDataCodec.WriteUInt64(value, data, 0);
                WriteRaw(data);
            }
        }

        public bool AsBool
        {
            // The getter returns whatever the native bit-0 test reports for the byte. The setter
            // replaces the whole byte with FromBool's result rather than changing one bit, so use
            // SetBit to keep the other bits.
            get => ProcessDataCodec.ToBoolBit0(Content);
            set => Content = ProcessDataCodec.FromBool(value);
        }

        /// <summary>
        /// The view holds only this instance, so each bit lookup does a new one-byte read; reading
        /// bits 0 and 1 separately takes two reads.
        /// </summary>
        public ProcessDataBitView Bits => new ProcessDataBitView(this);

        /// <summary>
        /// A read-modify-write in two owner calls: Content reads the byte, one bit is changed, and
        /// the whole byte is written back. For example, 0b0000_0101 with bit 1 set to true becomes
        /// 0b0000_0111. A bad bitIndex throws after the read but before any write; input instances
        /// throw on the write.
        /// </summary>
        public void SetBit(int bitIndex, bool value)
        {
            Content = ProcessDataCodec.SetBit(Content, bitIndex, value);
        }

        /// <summary>
        /// Returns the value boxed. The aliases Byte, Word, DWord and LWord map to the unsigned
        /// type of the same width, and any other enum value throws without reading.
        /// </summary>
        public object AsValue(PnSDataType type)
        {
            switch (type)
            {
                case PnSDataType.Bool:
                    return AsBool;
                case PnSDataType.Integer8:
                    return AsInt8;
                case PnSDataType.Integer16:
                    return AsInt16;
                case PnSDataType.Integer32:
                    return AsInt32;
                case PnSDataType.Integer64:
                    return AsInt64;
                case PnSDataType.Unsigned8:
                case PnSDataType.Byte:
                    return AsUInt8;
                case PnSDataType.Unsigned16:
                case PnSDataType.Word:
                    return AsUInt16;
                case PnSDataType.Unsigned32:
                case PnSDataType.DWord:
                    return AsUInt32;
                case PnSDataType.Unsigned64:
                case PnSDataType.LWord:
                    return AsUInt64;
                case PnSDataType.Real32:
                    return AsFloat;
                case PnSDataType.Real64:
                    return AsDouble;
                default:
                    throw new ArgumentOutOfRangeException(nameof(type), "不受支持的过程数据类型: " + type);
            }
        }

        public void WriteValue(PnSDataType type, object value)
        {
            // Null is rejected up front because Convert.ToXxx(null) returns zero and would quietly
            // write 0.
            if (value == null)
            {
                throw new ArgumentNullException(nameof(value));
            }

            switch (type)
            {
                case PnSDataType.Bool:
                    AsBool = ConvertToBool(value);
                    break;
                case PnSDataType.Integer8:
                    // Convert uses the invariant culture, so the string "1.5" parses for Real32 on
                    // any machine. Out-of-range input throws OverflowException before any write;
                    // for example, 300 for Unsigned8 leaves the device byte untouched.
                    AsInt8 = Convert.ToSByte(value, CultureInfo.InvariantCulture);
                    break;
                case PnSDataType.Integer16:
                    AsInt16 = Convert.ToInt16(value, CultureInfo.InvariantCulture);
                    break;
                case PnSDataType.Integer32:
                    AsInt32 = Convert.ToInt32(value, CultureInfo.InvariantCulture);
                    break;
                case PnSDataType.Integer64:
                    AsInt64 = Convert.ToInt64(value, CultureInfo.InvariantCulture);
                    break;
                case PnSDataType.Unsigned8:
                case PnSDataType.Byte:
                    AsUInt8 = Convert.ToByte(value, CultureInfo.InvariantCulture);
                    break;
                case PnSDataType.Unsigned16:
                case PnSDataType.Word:
                    AsUInt16 = Convert.ToUInt16(value, CultureInfo.InvariantCulture);
                    break;
                case PnSDataType.Unsigned32:
                case PnSDataType.DWord:
                    AsUInt32 = Convert.ToUInt32(value, CultureInfo.InvariantCulture);
                    break;
                case PnSDataType.Unsigned64:
                case PnSDataType.LWord:
                    AsUInt64 = Convert.ToUInt64(value, CultureInfo.InvariantCulture);
                    break;
                case PnSDataType.Real32:
                    AsFloat = Convert.ToSingle(value, CultureInfo.InvariantCulture);
                    break;
                case PnSDataType.Real64:
                    AsDouble = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(type), "不受支持的过程数据类型: " + type);
            }
        }

        /// <summary>
        /// Uses the same area mapping as Content and requires exactly length bytes, so a truncated
        /// read throws instead of being decoded from a short buffer.
        /// </summary>
        private byte[] ReadRaw(int length)
        {
            EnsureIndexed();
            var area = _isOutput ? RallaNo.AddressKind.Input : RallaNo.AddressKind.Output;
            var rc = _owner.ReadLinearAreaInternal(area, _index, length, out var data);
            if (rc != 0 || data == null || data.Length != length)
            {
                throw new InvalidOperationException(
                    "读取 " + (_isOutput ? "Q" : "I") + " 区过程数据失败: index=" + _index +
                    ", length=" + length + ", rc=" + rc);
            }

            return data;
        }

        private void WriteRaw(byte[] data)
        {
            EnsureIndexed();
            // Direction is checked here rather than in each setter, so every multi-byte setter on
            // an input instance fails only after encoding, with nothing written.
            if (!_isOutput)
            {
                throw new InvalidOperationException("ProcessData.In 对应 I 区 (控制器→设备)，只允许读取");
            }

            var rc = _owner.WriteLinearAreaInternal(RallaNo.AddressKind.Input, _index, data);
            if (rc != 0)
            {
                throw new InvalidOperationException(
                    "写入 Q 区过程数据失败: index=" + _index + ", length=" + data.Length + ", rc=" + rc);
            }
        }

        /// <summary>
        /// A bool passes through. Anything else goes through Convert.ToInt64 and counts as true
        /// when non-zero, so 2 gives true and 0.4 rounds to 0 and gives false. The string "true"
        /// throws FormatException because it is parsed as a number.
        /// </summary>
        private static bool ConvertToBool(object value)
        {
            if (value is bool b)
            {
                return b;
            }

            return Convert.ToInt64(value, CultureInfo.InvariantCulture) != 0;
        }

        /// <summary>
        /// Guards every accessor so the root instance, whose index is -1, never reaches the owner
        /// with a negative offset.
        /// </summary>
        private void EnsureIndexed()
        {
            if (_index < 0)
            {
                throw new InvalidOperationException("请先通过 ProcessData.In[index] 或 ProcessData.Out[index] 选择字节偏移");
            }
        }
    }

    /// <summary>
    /// A lightweight indexer over one byte of its host; it copies no data and reads the host's
    /// Content on every access.
    /// </summary>
    public readonly struct ProcessDataBitView
    {
        private readonly ProcessDataArrayInstance _host;

        public ProcessDataBitView(ProcessDataArrayInstance host)
        {
            _host = host;
        }

        /// <summary>
        /// A bitIndex outside 0 to 7 makes the native lookup return a negative value, which GetBit
        /// turns into ArgumentOutOfRangeException after the byte has been read.
        /// </summary>
        public bool this[int bitIndex] => ProcessDataCodec.GetBit(_host.Content, bitIndex);
    }

    /// <summary>
    /// Carries copies of the struct before and after a detected change, both taken on the polling
    /// thread.
    /// </summary>
    public sealed class ProcessDataStructChangedEventArgs<T> : EventArgs where T : struct
    {
        internal ProcessDataStructChangedEventArgs(T previous, T current)
        {
            Previous = previous;
            Current = current;
        }

        public T Previous { get; }

        public T Current { get; }
    }

    /// <summary>
    /// The constructor takes one synchronous snapshot. With a callback, a background thread then
    /// keeps _value current and reports changes; without one, no thread starts and ValueSnapshot
    /// keeps returning that first snapshot. Dispose stops the polling.
    /// </summary>
    public sealed class InputProcessDataInstance<T> : IDisposable where T : struct
    {
        private readonly PnSProcessData _processData;
        private readonly Action<ProcessDataStructChangedEventArgs<T>> _onChanged;
        private readonly Thread _pollingThread;
        /// <summary>
        /// Guards _value and _pollingError, which the polling thread writes and callers read.
        /// </summary>
        private readonly object _sync = new object();
        private T _value;
        private Exception _pollingError;
        /// <summary>
        /// 0 while live and 1 once Dispose has run, set with Interlocked and read with Volatile so
        /// the polling thread sees it without taking the lock.
        /// </summary>
        private int _disposed;

        internal InputProcessDataInstance(RallaNo owner, Action<ProcessDataStructChangedEventArgs<T>> onChanged)
        {
            if (owner == null)
            {
                throw new ArgumentNullException(nameof(owner));
            }

            _processData = owner.ProcessData;
            _onChanged = onChanged;
            var initial = default(T);
            // A failed initial read throws from the constructor before any thread exists, so no
            // half-built instance is left polling.
            var rc = _processData.Read(ref initial);
            if (rc != 0)
            {
                throw new InvalidOperationException("读取输入过程数据初始快照失败: rc=" + rc);
            }

            _value = initial;
            if (_onChanged != null)
            {
                // A background thread does not keep the process alive if Dispose is never called.
                _pollingThread = new Thread(Poll)
                {
                    IsBackground = true,
                    Name = "Garlavex.PnS.InputProcessData",
                };
                _pollingThread.Start();
            }
        }

        public T ValueSnapshot
        {
            get
            {
                // Once polling has stopped on an error or Dispose has timed out, this throws with
                // the recorded cause as inner exception instead of returning a value that no
                // longer updates.
                lock (_sync)
                {
                    if (_pollingError != null)
                    {
                        throw new InvalidOperationException("输入过程数据后台轮询已停止", _pollingError);
                    }

                    return _value;
                }
            }
        }

        public Exception PollingError
        {
            get
            {
                lock (_sync)
                {
                    return _pollingError;
                }
            }
        }

        private void Poll()
        {
            try
            {
                // Sleeps about 1 ms before each read. _disposed is checked before and after the
                // read, so a read that finishes during Dispose never reaches the callback.
                while (Volatile.Read(ref _disposed) == 0)
                {
                    Thread.Sleep(1);

                    if (Volatile.Read(ref _disposed) != 0)
                    {
                        break;
                    }

                    var current = default(T);
                    var rc = _processData.Read(ref current);
                    if (rc != 0)
                    {
                        throw new InvalidOperationException("读取输入过程数据快照失败: rc=" + rc);
                    }

                    if (Volatile.Read(ref _disposed) != 0)
                    {
                        break;
                    }

                    T previous;
                    // Compare and store happen under the lock. On an equal value, continue leaves
                    // the lock and starts the next cycle without raising anything.
                    lock (_sync)
                    {
                        previous = _value;
                        if (ValuesEqual(previous, current, typeof(T)))
                        {
                            continue;
                        }

                        _value = current;
                    }

                    // The callback runs outside the lock so callers of ValueSnapshot are not held
                    // up while it runs. It runs on the polling thread, and an exception from it
                    // lands in the catch below and ends polling.
                    _onChanged(new ProcessDataStructChangedEventArgs<T>(previous, current));
                }
            }
            catch (Exception ex)
            {
                // The first failure is kept and the thread exits; nothing restarts polling, and
                // ValueSnapshot throws from then on.
                lock (_sync)
                {
                    _pollingError = ex;
                }

                Trace.TraceError(
                    "[Garlavex.PnS.InputProcessData] 轮询失败: {0}: {1}\n{2}",
                    ex.GetType().Name,
                    ex.Message,
                    ex.StackTrace);
            }
        }

        /// <summary>
        /// Compares two boxed values structurally, recursing through arrays and fields. For struct
        /// { int A; byte[] B; }, A is compared with Equals and B element by element, and a B of
        /// different length counts as a change. The boxed float.Equals treats NaN as equal to NaN,
        /// so a steady NaN field does not raise repeated events.
        /// </summary>
        private static bool ValuesEqual(object left, object right, Type type)
        {
            if (ReferenceEquals(left, right))
            {
                return true;
            }

            if (left == null || right == null)
            {
                return false;
            }

            if (type.IsArray)
            {
                var leftArray = (Array)left;
                var rightArray = (Array)right;
                // A multidimensional array throws here, which inside Poll stops polling with that
                // error recorded.
                if (leftArray.Rank != 1 || rightArray.Rank != 1)
                {
                    throw new NotSupportedException("过程数据结构体变化比较仅支持一维数组: " + type.FullName);
                }

                if (leftArray.Length != rightArray.Length ||
                    leftArray.GetLowerBound(0) != rightArray.GetLowerBound(0))
                {
                    return false;
                }

                var elementType = type.GetElementType();
                var lower = leftArray.GetLowerBound(0);
                var upper = leftArray.GetUpperBound(0);
                for (var i = lower; i <= upper; i++)
                {
                    if (!ValuesEqual(leftArray.GetValue(i), rightArray.GetValue(i), elementType))
                    {
                        return false;
                    }
                }

                return true;
            }

            // Leaf types use Equals on the boxed values; nested structs and other types fall
            // through to the field loop below.
            if (type.IsPrimitive || type.IsEnum || type == typeof(decimal) || type == typeof(string))
            {
                return left.Equals(right);
            }

            const BindingFlags flags =
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            // Fields, public and non-public, come from the declared type passed in, not from the
            // runtime type of the value held.
            foreach (var field in type.GetFields(flags))
            {
                if (!ValuesEqual(field.GetValue(left), field.GetValue(right), field.FieldType))
                {
                    return false;
                }
            }

            return true;
        }

        public void Dispose()
        {
            // Only the first call proceeds, so calling Dispose again, or from several threads,
            // does nothing more.
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
            {
                return;
            }

            // The join is skipped when Dispose runs on the polling thread itself, for example from
            // inside the callback, because that thread cannot wait for its own exit. Otherwise it
            // waits up to 1000 ms.
            if (_pollingThread != null && !ReferenceEquals(Thread.CurrentThread, _pollingThread) &&
                !_pollingThread.Join(1000))
            {
                // After a timeout the thread is not aborted; it exits at its next _disposed check.
                // The recorded TimeoutException makes later ValueSnapshot calls throw.
                var timeout = new TimeoutException("输入过程数据后台轮询未在 1000 ms 内停止；底层读取可能阻塞");
                lock (_sync)
                {
                    _pollingError = timeout;
                }

                Trace.TraceError(
                    "[Garlavex.PnS.InputProcessData] Dispose 超时: {0}: {1}\n{2}",
                    timeout.GetType().Name,
                    timeout.Message,
                    timeout.StackTrace);
            }
        }
    }

    /// <summary>
    /// Thin managed front for native encode, decode and bit functions. Each wrapper forces its Lazy
    /// entry on first use. Only GetBit, SetBit and VerifyOrdinalTable add managed logic.
    /// </summary>
    internal static class ProcessDataCodec
    {
        private const string DllName = "Core.dll";

        /// <summary>
        /// Each entry pairs a D_ alias with a symbol name; these are the same pairs listed in
        /// OrdinalGolden and checked by VerifyOrdinalTable.
        /// </summary>
        private static readonly Lazy<ReadU16Fn> ReadU16Entry = PnSNativeLibrary.BindLazy<ReadU16Fn>("D_8001", "pns_codec_read_u16");
        private static readonly Lazy<ReadU32Fn> ReadU32Entry = PnSNativeLibrary.BindLazy<ReadU32Fn>("D_8002", "pns_codec_read_u32");
        private static readonly Lazy<ReadU64Fn> ReadU64Entry = PnSNativeLibrary.BindLazy<ReadU64Fn>("D_8003", "pns_codec_read_u64");
        private static readonly Lazy<ReadF32Fn> ReadF32Entry = PnSNativeLibrary.BindLazy<ReadF32Fn>("D_8004", "pns_codec_read_f32");
        private static readonly Lazy<ReadF64Fn> ReadF64Entry = PnSNativeLibrary.BindLazy<ReadF64Fn>("D_8005", "pns_codec_read_f64");
        private static readonly Lazy<WriteU16Fn> WriteU16Entry = PnSNativeLibrary.BindLazy<WriteU16Fn>("D_8006", "pns_codec_write_u16");
        private static readonly Lazy<WriteU32Fn> WriteU32Entry = PnSNativeLibrary.BindLazy<WriteU32Fn>("D_8007", "pns_codec_write_u32");
        private static readonly Lazy<WriteU64Fn> WriteU64Entry = PnSNativeLibrary.BindLazy<WriteU64Fn>("D_8008", "pns_codec_write_u64");
        private static readonly Lazy<WriteF32Fn> WriteF32Entry = PnSNativeLibrary.BindLazy<WriteF32Fn>("D_8009", "pns_codec_write_f32");
        private static readonly Lazy<WriteF64Fn> WriteF64Entry = PnSNativeLibrary.BindLazy<WriteF64Fn>("D_8010", "pns_codec_write_f64");
        private static readonly Lazy<ToBoolBit0Fn> ToBoolBit0Entry = PnSNativeLibrary.BindLazy<ToBoolBit0Fn>("D_8011", "pns_codec_to_bool_bit0");
        private static readonly Lazy<FromBoolFn> FromBoolEntry = PnSNativeLibrary.BindLazy<FromBoolFn>("D_8012", "pns_codec_from_bool");
        private static readonly Lazy<GetBitFn> GetBitEntry = PnSNativeLibrary.BindLazy<GetBitFn>("D_8013", "pns_codec_get_bit");
        private static readonly Lazy<SetBitFn> SetBitEntry = PnSNativeLibrary.BindLazy<SetBitFn>("D_8014", "pns_codec_set_bit");

        /// <summary>
        /// The native side is called with the cdecl convention, and each buffer is passed together
        /// with an offset into it.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate ushort ReadU16Fn(byte[] buffer, int offset);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate uint ReadU32Fn(byte[] buffer, int offset);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate ulong ReadU64Fn(byte[] buffer, int offset);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate float ReadF32Fn(byte[] buffer, int offset);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate double ReadF64Fn(byte[] buffer, int offset);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void WriteU16Fn(ushort value, byte[] buffer, int offset);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void WriteU32Fn(uint value, byte[] buffer, int offset);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void WriteU64Fn(ulong value, byte[] buffer, int offset);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void WriteF32Fn(float value, byte[] buffer, int offset);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void WriteF64Fn(double value, byte[] buffer, int offset);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int ToBoolBit0Fn(byte value);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate byte FromBoolFn(int value);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int GetBitFn(byte value, int bitIndex);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate byte SetBitFn(byte value, int bitIndex, int bitValue);

        // 原生序数表: 只读投影, 供 VerifyOrdinalTable 与 def 文本比对.
        internal const string OrdinalGoldenDigest = "8b944078da66517c9cfa2e341e0f5a882aa93438068a791d14e8772e41bc7946";
        internal static readonly string[] OrdinalGolden =
        {
            "D_8001=pns_codec_read_u16 @8001",
            "D_8002=pns_codec_read_u32 @8002",
            "D_8003=pns_codec_read_u64 @8003",
            "D_8004=pns_codec_read_f32 @8004",
            "D_8005=pns_codec_read_f64 @8005",
            "D_8006=pns_codec_write_u16 @8006",
            "D_8007=pns_codec_write_u32 @8007",
            "D_8008=pns_codec_write_u64 @8008",
            "D_8009=pns_codec_write_f32 @8009",
            "D_8010=pns_codec_write_f64 @8010",
            "D_8011=pns_codec_to_bool_bit0 @8011",
            "D_8012=pns_codec_from_bool @8012",
            "D_8013=pns_codec_get_bit @8013",
            "D_8014=pns_codec_set_bit @8014",
        };

        /// <summary>
        /// The field initializers only build Lazy wrappers. This body runs before any member is
        /// used, so the resolver is installed before any Value call resolves a symbol.
        /// </summary>
        static ProcessDataCodec()
        {
            PnSNativeLibrary.EnsureResolverInstalled();
        }

        internal static ushort ReadUInt16(byte[] buffer, int offset) => NativeReadU16(buffer, offset);
        internal static uint ReadUInt32(byte[] buffer, int offset) => NativeReadU32(buffer, offset);
        internal static ulong ReadUInt64(byte[] buffer, int offset) => NativeReadU64(buffer, offset);

        internal static void WriteUInt16(ushort value, byte[] buffer, int offset) => NativeWriteU16(value, buffer, offset);
        internal static void WriteUInt32(uint value, byte[] buffer, int offset) => NativeWriteU32(value, buffer, offset);
        internal static void WriteUInt64(ulong value, byte[] buffer, int offset) => NativeWriteU64(value, buffer, offset);

        internal static float ReadSingle(byte[] buffer, int offset) => NativeReadF32(buffer, offset);
        internal static double ReadDouble(byte[] buffer, int offset) => NativeReadF64(buffer, offset);
        internal static void WriteSingle(float value, byte[] buffer, int offset) => NativeWriteF32(value, buffer, offset);
        internal static void WriteDouble(double value, byte[] buffer, int offset) => NativeWriteF64(value, buffer, offset);

        /// <summary>
        /// Any non-zero native result counts as true.
        /// </summary>
        internal static bool ToBoolBit0(byte value) => NativeToBoolBit0(value) != 0;
        internal static byte FromBool(bool value) => NativeFromBool(value ? 1 : 0);

        internal static bool GetBit(byte value, int bitIndex)
        {
            // Range checking is left to the native function here; a negative result means the
            // index was outside 0 to 7.
            var r = NativeGetBit(value, bitIndex);
            if (r < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(bitIndex), "位下标必须在 0-7");
            }

            return r != 0;
        }

        internal static byte SetBit(byte value, int bitIndex, bool bitValue)
        {
            // Checked on the managed side before the native call, so the native function never
            // receives an out-of-range index here.
            if (bitIndex < 0 || bitIndex > 7)
            {
                throw new ArgumentOutOfRangeException(nameof(bitIndex), "位下标必须在 0-7");
            }

            return NativeSetBit(value, bitIndex, bitValue ? 1 : 0);
        }

        private static ushort NativeReadU16(byte[] buffer, int offset)
            => ReadU16Entry.Value(buffer, offset);

        private static uint NativeReadU32(byte[] buffer, int offset)
            => ReadU32Entry.Value(buffer, offset);

        private static ulong NativeReadU64(byte[] buffer, int offset)
            => ReadU64Entry.Value(buffer, offset);

        private static float NativeReadF32(byte[] buffer, int offset)
            => ReadF32Entry.Value(buffer, offset);

        private static double NativeReadF64(byte[] buffer, int offset)
            => ReadF64Entry.Value(buffer, offset);

        private static void NativeWriteU16(ushort value, byte[] buffer, int offset)
            => WriteU16Entry.Value(value, buffer, offset);

        private static void NativeWriteU32(uint value, byte[] buffer, int offset)
            => WriteU32Entry.Value(value, buffer, offset);

        private static void NativeWriteU64(ulong value, byte[] buffer, int offset)
            => WriteU64Entry.Value(value, buffer, offset);

        private static void NativeWriteF32(float value, byte[] buffer, int offset)
            => WriteF32Entry.Value(value, buffer, offset);

        private static void NativeWriteF64(double value, byte[] buffer, int offset)
            => WriteF64Entry.Value(value, buffer, offset);

        private static int NativeToBoolBit0(byte value)
            => ToBoolBit0Entry.Value(value);

        private static byte NativeFromBool(int value)
            => FromBoolEntry.Value(value);

        private static int NativeGetBit(byte value, int bitIndex)
            => GetBitEntry.Value(value, bitIndex);

        private static byte NativeSetBit(byte value, int bitIndex, int bitValue)
            => SetBitEntry.Value(value, bitIndex, bitValue);

        /// <summary>
        /// 原生序数表比对: 解析 def 全文的 <c>D_序数=实体</c> 行, 与编译期黄金表
        /// 逐项比对; 缺失或不一致即抛出异常.
        /// </summary>
        internal static void VerifyOrdinalTable(string defText)
        {
            // The compile-time table is validated before the def text is touched, so a malformed
            // table fails even when defText is empty.
            if (OrdinalGolden == null || OrdinalGolden.Length == 0)
            {
                throw new InvalidOperationException("OrdinalGolden 为空");
            }

            // Only the digest's length is checked here; its value is not used in this method.
            if (OrdinalGoldenDigest.Length != 64)
            {
                throw new InvalidOperationException("OrdinalGoldenDigest 形态非法");
            }

            var golden = new System.Collections.Generic.Dictionary<int, string>();
            foreach (var pair in OrdinalGolden)
            {
                var eq = pair.IndexOf('=');
                var at = pair.LastIndexOf('@');
                // eq must exceed 2 so the alias holds at least D_ plus one character, and @ must
                // come after at least one symbol character. "D_8001=pns_codec_read_u16 @8001"
                // gives alias D_8001, symbol pns_codec_read_u16 after TrimEnd, and ordinal 8001
                // from both sides.
                if (eq <= 2 || at <= eq + 1)
                {
                    throw new InvalidOperationException("golden 行形态非法: " + pair);
                }

                var alias = pair.Substring(0, eq);
                var symbol = pair.Substring(eq + 1, at - eq - 1).TrimEnd();
                var ordinalText = pair.Substring(at + 1);
                if (!alias.StartsWith("D_", StringComparison.Ordinal))
                {
                    throw new InvalidOperationException("golden 别名形态非法: " + pair);
                }

                if (!int.TryParse(alias.Substring(2), out var ordinal))
                {
                    throw new InvalidOperationException("golden 别名序数非法: " + pair);
                }

                if (!int.TryParse(ordinalText, out var atOrdinal) || atOrdinal != ordinal)
                {
                    throw new InvalidOperationException("golden 别名与序数不一致: " + pair);
                }

                if (golden.ContainsKey(ordinal))
                {
                    throw new InvalidOperationException("golden 序数重复: " + pair);
                }

                golden[ordinal] = symbol;
            }

            // An empty or null def text skips the comparison and returns without error.
            if (string.IsNullOrEmpty(defText))
            {
                return;
            }

            var actual = new System.Collections.Generic.Dictionary<int, string>();
            // Splitting on '\n' and trimming also removes '\r', so both LF and CRLF files parse.
            // Blank lines and lines starting with ';' are ignored.
            foreach (var line in defText.Split('\n'))
            {
                var trimmed = line.Trim();
                if (trimmed.Length == 0 || trimmed[0] == ';')
                {
                    continue;
                }

                var eq = trimmed.IndexOf('=');
                // The search for '@' starts at '=', so the symbol is the text between the two.
                // Malformed lines are skipped rather than raising.
                var at = trimmed.IndexOf('@', eq < 0 ? 0 : eq);
                if (eq <= 2 || at <= eq + 1)
                {
                    continue;
                }

                var alias = trimmed.Substring(0, eq).Trim();
                if (!alias.StartsWith("D_", StringComparison.Ordinal))
                {
                    continue;
                }

                var symbol = trimmed.Substring(eq + 1, at - eq - 1).Trim();
                // The ordinal is taken from the alias; the number after @ in the def is not
                // checked. A repeated ordinal keeps the last line's symbol.
                if (int.TryParse(alias.Substring(2), out var ordinal))
                {
                    actual[ordinal] = symbol;
                }
            }

            // Every golden ordinal must appear with an identical symbol, and extra def entries are
            // ignored. A def line "D_8001=pns_codec_read_u32 @8001" throws, reporting golden
            // pns_codec_read_u16 against def pns_codec_read_u32.
            foreach (var kv in golden)
            {
                if (!actual.TryGetValue(kv.Key, out var got))
                {
                    throw new InvalidOperationException("golden D_" + kv.Key + " 不在 RallaNo.def");
                }

                if (got != kv.Value)
                {
                    throw new InvalidOperationException("D_" + kv.Key + " golden=" + kv.Value + " def=" + got);
                }
            }
        }
    }
}
