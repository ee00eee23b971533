/*
 * Maps user structs onto process-image bytes and back. GetLayout reflects a Sequential, Pack=1
 * struct into a cached ProcessDataTypeLayout: fields, in the order GetFields returns them, receive
 * consecutive offsets and fixed sizes, and nested structs recurse through the same cache.
 * EncodeStructInto and DecodeStructInto walk that layout and use ProcessDataCodec for multi-byte
 * values. They work on boxed structs so that reflection writes persist. The public members move
 * these bytes through the owning RallaNo. Read decodes from the start of the output area and Write
 * encodes to the start of the input area. OutputsMapping returns a ref straight into live output
 * memory, and GetFieldAddress turns a field offset into an S7-style address string.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Garlavex.PnS
{
    /// <summary>
    /// 过程数据结构体映射。
    ///
    /// 用户定义打包结构体(Sequential/Pack=1)。反射按声明顺序计算每个字段相对过程映像的偏移,
    /// 借助 ProcessDataCodec 的读写方法完成结构体与原始字节的编解码。
    /// 支持的字段类型: 各整数/浮点/布尔/枚举、定长 byte[] 数组 ([MarshalAs(ByValArray, SizeConst=N)])、
    /// 嵌套结构体 (递归)。
    /// </summary>
    public sealed class PnSProcessData
    {
        /// <summary>过程数据结构体最大字节数。</summary>
        private const int MaxStructSize = 64 * 1024;

        /// <summary>
        /// Static and keyed by Type, so every instance shares one layout per struct type; a
        /// BuildLayout that throws stores nothing, so an invalid type throws again on every call.
        /// </summary>
        private static readonly ConcurrentDictionary<Type, ProcessDataTypeLayout> LayoutCache = new ConcurrentDictionary<Type, ProcessDataTypeLayout>();
        private static readonly ConcurrentDictionary<Type, bool> StructContainsRefCache = new ConcurrentDictionary<Type, bool>();

        /// <summary>
        /// Every read, write and live-memory request goes through this owner.
        /// </summary>
        private readonly RallaNo _owner;

        /// <summary>
        /// Appends the owner's last service error when one exists, giving "base: detail"; otherwise
        /// the base message is used unchanged.
        /// </summary>
        private InvalidOperationException LiveIoUnavailable(string baseMessage)
        {
            string detail = _owner.LastServiceError;
            return new InvalidOperationException(string.IsNullOrEmpty(detail) ? baseMessage : baseMessage + ": " + detail);
        }

        /// <summary>
        /// True means the type holds a managed reference and so cannot be laid over raw memory.
        /// Pointer fields are allowed, and nested non-primitive, non-enum structs are checked
        /// recursively through the same cache.
        /// </summary>
        private static bool TypeContainsReferences(Type type)
        {
            return StructContainsRefCache.GetOrAdd(type, t =>
            {
                if (!t.IsValueType)
                {
                    return true;
                }
                foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    Type fieldType = field.FieldType;
                    if (!fieldType.IsValueType)
                    {
                        if (!fieldType.IsPointer)
                        {
                            return true;
                        }
                    }
                    else if (!fieldType.IsPrimitive && !fieldType.IsEnum && TypeContainsReferences(fieldType))
                    {
                        return true;
                    }
                }
                return false;
            });
        }

        internal PnSProcessData(RallaNo owner)
        {
            _owner = owner ?? throw new ArgumentNullException(nameof(owner));
        }

        /// <summary>输入过程数据实例。</summary>
        public ProcessDataArrayInstance In => new ProcessDataArrayInstance(_owner, false);

        /// <summary>输出过程数据实例。</summary>
        public ProcessDataArrayInstance Out => new ProcessDataArrayInstance(_owner, true);

        /// <summary>读全部输入过程数据 (I 区) 原始字节。</summary>
        public byte[] Inputs
        {
            // A non-success code or null data yields a zero-length array; no exception is thrown.
            get
            {
                byte[] data;
                return _owner.Read(out data) == PnSErrorCode.Success && data != null ? data : new byte[0];
            }
        }

        /// <summary>读全部输出过程数据 (O 区) 原始字节。</summary>
        public byte[] Outputs
        {
            get
            {
                byte[] data;
                return _owner.ReadArea(PnSAddressArea.Output, out data) == PnSErrorCode.Success && data != null ? data : new byte[0];
            }
            // Unlike the getter, the setter reports failure by throwing, and it also throws on
            // null.
            set
            {
                if (value == null) throw new ArgumentNullException(nameof(value));
                PnSErrorCode rc = _owner.Write(value);
                if (rc != PnSErrorCode.Success) throw new InvalidOperationException("写输出过程数据失败 rc=" + rc);
            }
        }

        /// <summary>按类型 T 从输出区首部读取并解码结构体。</summary>
        public PnSErrorCode Read<T>(ref T data) where T : struct
        {
            // Building the layout first means an invalid T throws ArgumentException before any
            // I/O; exactly TotalSize bytes are read from offset 0.
            ProcessDataTypeLayout layout = GetLayout(typeof(T));
            byte[] buffer;
            PnSErrorCode rc = _owner.ReadLinearAreaInternal(RallaNo.AddressKind.Output, 0, layout.TotalSize, out buffer);
            if (rc != PnSErrorCode.Success) return rc;
            // SetValue on an unboxed struct would only change a temporary copy, so the fields are
            // decoded into this box and copied back. Every instance field is overwritten.
            object boxed = data; // 装箱副本后就地 SetValue, 再拆箱写回
            DecodeStructInto(layout, boxed, buffer, 0);
            data = (T)boxed;
            return PnSErrorCode.Success;
        }

        /// <summary>按类型 T 把结构体编码后写入 I 区首部。</summary>
        public PnSErrorCode Write<T>(ref T data) where T : struct
        {
            ProcessDataTypeLayout layout = GetLayout(typeof(T));
            // Sized to exactly TotalSize, so only that many bytes at offset 0 are written.
            byte[] buffer = new byte[layout.TotalSize];
            EncodeStructInto(layout, data, buffer, 0);
            return _owner.WriteLinearAreaInternal(RallaNo.AddressKind.Input, 0, buffer);
        }

        /// <summary>创建输入过程数据结构体映射, 变化时调用回调。</summary>
        public InputProcessDataInstance<T> InputsMapping<T>(Action onChanged) where T : struct
        {
            // A null callback stays null; otherwise the wrapper discards the event arguments.
            Action<ProcessDataStructChangedEventArgs<T>> wrapper = onChanged == null
                ? null
                : (e => onChanged());
            return new InputProcessDataInstance<T>(_owner, wrapper);
        }

        /// <summary>创建输入过程数据结构体映射, 变化时以事件参数调用回调。</summary>
        public InputProcessDataInstance<T> InputsMapping<T>(Action<ProcessDataStructChangedEventArgs<T>> onChanged) where T : struct
        {
            return new InputProcessDataInstance<T>(_owner, onChanged);
        }

        /// <summary>
        /// 输出过程数据结构体钉页: 返回直指实时 Q 负载的 ref T, 对字段赋值即在下个周期发出。
        /// T 须为 Sequential/Pack=1、不含引用且不长于 OutputLength 的结构体; 否则抛出。
        /// </summary>
        public unsafe ref T OutputsMapping<T>() where T : struct
        {
            // Checks the declared layout and the absence of references, not the reflected layout,
            // because the result is a raw reinterpretation of memory rather than a field-by-field
            // codec.
            Type type = typeof(T);
            StructLayoutAttribute sla = type.StructLayoutAttribute;
            if (sla == null || sla.Value != LayoutKind.Sequential || sla.Pack != 1 || TypeContainsReferences(type))
            {
                throw LiveIoUnavailable("结构体 " + type.Name + " 须为 [StructLayout(LayoutKind.Sequential, Pack=1)] 且不含引用字段");
            }
            // Uses the runtime size of T; for example, a 6-byte struct needs a live output area of
            // at least 6 bytes.
            int size = System.Runtime.CompilerServices.Unsafe.SizeOf<T>();
            if (!_owner.TryGetLiveOutput(out IntPtr pointer, out int byteCount) || size > byteCount)
            {
                throw LiveIoUnavailable("实时 Q 区不可用或短于结构体 " + type.Name + " (" + size + " 字节)");
            }
            // No copy is made: assigning through the returned ref writes directly to the memory at
            // pointer.
            return ref System.Runtime.CompilerServices.Unsafe.AsRef<T>((void*)pointer);
        }

        /// <summary>提交结构体写入 I 区 (同 <see cref="Write{T}(ref T)"/>)。</summary>
        public PnSErrorCode SubmitStruct<T>(ref T data) where T : struct
        {
            return Write(ref data);
        }

        /// <summary>
        /// 把字段名解析到 I 区起始地址字符串(S7 语法)。字段按声明顺序紧排(Pack=1),
        /// 偏移即字节地址。
        /// </summary>
        public string GetFieldAddress<T>(string fieldName) where T : struct
        {
            return GetFieldAddress<T>(fieldName, PnSAddressArea.Input);
        }

        /// <summary>
        /// 按指定映射区把字段名解析到起始地址字符串(S7 语法)。
        /// </summary>
        /// <param name="area">I 区 = Input; Q 区 = Output</param>
        public string GetFieldAddress<T>(string fieldName, PnSAddressArea area) where T : struct
        {
            if (string.IsNullOrWhiteSpace(fieldName)) throw new ArgumentException("字段名不能为空", nameof(fieldName));
            if (area != PnSAddressArea.Input && area != PnSAddressArea.Output)
            {
                throw new ArgumentException("仅支持 Input (I 区) / Output (Q 区) 地址", nameof(area));
            }
            // Only top-level fields are searched, with an ordinal, case-sensitive name match, so a
            // member inside a nested struct is not found by its own name.
            foreach (ProcessDataField field in GetLayout(typeof(T)).Fields)
            {
                if (string.Equals(field.Name, fieldName, StringComparison.Ordinal))
                {
                    return FormatFieldAddress(area, field);
                }
            }
            throw new ArgumentException("结构体 " + typeof(T).Name + " 中不存在字段: " + fieldName, nameof(fieldName));
        }

        private static string FormatFieldAddress(PnSAddressArea area, ProcessDataField field)
        {
            string prefix = area == PnSAddressArea.Output ? "Q" : "I";
            switch (field.Kind)
            {
                case ProcessDataFieldKind.Boolean:
                    return prefix + field.Offset + ".0"; // 字节起始位
                case ProcessDataFieldKind.Int16:
                case ProcessDataFieldKind.UInt16:
                    return prefix + "W" + field.Offset; // 字节起始 WORD
                case ProcessDataFieldKind.Int32:
                case ProcessDataFieldKind.UInt32:
                case ProcessDataFieldKind.Single:
                    return prefix + "D" + field.Offset; // 字节起始 DWORD
                // Size comes from the underlying type; a 1- or 8-byte enum falls through to a
                // plain byte address.
                case ProcessDataFieldKind.Enum: // 2/4 字节枚举转 W/D, 其余按字节
                    if (field.Size == 2) return prefix + "W" + field.Offset;
                    if (field.Size == 4) return prefix + "D" + field.Offset;
                    return prefix + field.Offset;
                default: // Byte/SByte/Int64/UInt64/Double/ByteArray/Struct
                    return prefix + field.Offset; // 字节起始
            }
        }

        // ---------------------------------------------------------------
        // 结构体编解码
        // ---------------------------------------------------------------

        internal static void EncodeStruct<T>(T value, byte[] buffer) where T : struct
        {
            ProcessDataTypeLayout layout = GetLayout(typeof(T));
            // The buffer may be longer than TotalSize; only the leading TotalSize bytes are used.
            if (buffer == null || buffer.Length < layout.TotalSize)
            {
                throw new ArgumentException("缓冲不足: 需要 " + layout.TotalSize + " 字节");
            }
            EncodeStructInto(layout, value, buffer, 0);
        }

        internal static T DecodeStruct<T>(byte[] buffer) where T : struct
        {
            ProcessDataTypeLayout layout = GetLayout(typeof(T));
            if (buffer == null || buffer.Length < layout.TotalSize)
            {
                throw new ArgumentException("缓冲不足: 需要 " + layout.TotalSize + " 字节");
            }
            // Boxing default(T) gives reflection a heap copy to write into; the unbox on return
            // yields the filled struct.
            object boxed = default(T);
            DecodeStructInto(layout, boxed, buffer, 0);
            return (T)boxed;
        }

        /// <summary>
        /// The offset lets a nested struct be encoded inside its parent's buffer; each field lands
        /// at offset plus its own relative Offset.
        /// </summary>
        internal static void EncodeStructInto(ProcessDataTypeLayout layout, object boxed, byte[] buffer, int offset)
        {
            if (boxed == null) throw new ArgumentNullException(nameof(boxed));
            ValidateLayoutRange(layout.TotalSize, buffer.Length, offset, layout.TypeName);
            foreach (ProcessDataField field in layout.Fields)
            {
                EncodeValue(field, field.FieldInfo.GetValue(boxed), buffer, offset + field.Offset);
            }
        }

        internal static void DecodeStructInto(ProcessDataTypeLayout layout, object boxed, byte[] buffer, int offset)
        {
            if (boxed == null) throw new ArgumentNullException(nameof(boxed));
            ValidateLayoutRange(layout.TotalSize, buffer.Length, offset, layout.TypeName);
            foreach (ProcessDataField field in layout.Fields)
            {
                object value = DecodeValue(field, buffer, offset + field.Offset);
                field.FieldInfo.SetValue(boxed, value);
            }
        }

        /// <summary>
        /// Range is checked again per field because enum and nested-struct cases re-enter here with
        /// their own offsets.
        /// </summary>
        private static object DecodeValue(ProcessDataField field, byte[] buffer, int offset)
        {
            ValidateFieldRange(field, buffer.Length, offset);
            switch (field.Kind)
            {
                case ProcessDataFieldKind.Byte:
                    return buffer[offset];
                case ProcessDataFieldKind.SByte:
                    // Reinterprets the bits without an overflow check: 0xFF decodes as -1.
                    return unchecked((sbyte)buffer[offset]);
                case ProcessDataFieldKind.Int16:
                    return unchecked((short)ProcessDataCodec.ReadUInt16(buffer, offset));
                case ProcessDataFieldKind.UInt16:
                    return ProcessDataCodec.ReadUInt16(buffer, offset);
                case ProcessDataFieldKind.Int32:
                    return unchecked((int)ProcessDataCodec.ReadUInt32(buffer, offset));
                case ProcessDataFieldKind.UInt32:
                    return ProcessDataCodec.ReadUInt32(buffer, offset);
                case ProcessDataFieldKind.Int64:
                    return unchecked((long)ProcessDataCodec.ReadUInt64(buffer, offset));
                case ProcessDataFieldKind.UInt64:
                    return ProcessDataCodec.ReadUInt64(buffer, offset);
                case ProcessDataFieldKind.Single:
                    return ProcessDataCodec.ReadSingle(buffer, offset);
                case ProcessDataFieldKind.Double:
                    return ProcessDataCodec.ReadDouble(buffer, offset);
                case ProcessDataFieldKind.Boolean:
                    return ProcessDataCodec.ToBoolBit0(buffer[offset]);
                case ProcessDataFieldKind.ByteArray:
                    // A fresh array per decode, so the decoded struct never shares storage with
                    // the source buffer.
                    byte[] bytes = new byte[field.Size];
                    Array.Copy(buffer, offset, bytes, 0, field.Size);
                    return bytes;
                case ProcessDataFieldKind.Enum:
                    // The underlying scalar is decoded at the same offset, then wrapped in the
                    // enum type, so out-of-range numeric values are kept as they are.
                    object underlyingValue = DecodeValue(field.UnderlyingField, buffer, offset);
                    return Enum.ToObject(field.FieldType, underlyingValue);
                case ProcessDataFieldKind.Struct:
                    // A default instance is boxed so DecodeStructInto can fill it by reflection
                    // before it is returned.
                    object nested = Activator.CreateInstance(field.FieldType);
                    DecodeStructInto(field.NestedLayout, nested, buffer, offset);
                    return nested;
                default:
                    throw new NotSupportedException("不受支持的字段类型: " + field.Kind + " (字段 " + field.Name + ")");
            }
        }

        private static void EncodeValue(ProcessDataField field, object value, byte[] buffer, int offset)
        {
            ValidateFieldRange(field, buffer.Length, offset);
            switch (field.Kind)
            {
                case ProcessDataFieldKind.Byte:
                    // The unboxing casts must match the field type exactly; they do because Kind
                    // was derived from that same field type.
                    buffer[offset] = (byte)value;
                    break;
                case ProcessDataFieldKind.SByte:
                    buffer[offset] = unchecked((byte)(sbyte)value);
                    break;
                case ProcessDataFieldKind.Int16:
                    ProcessDataCodec.WriteUInt16(unchecked((ushort)(short)value), buffer, offset);
                    break;
                case ProcessDataFieldKind.UInt16:
                    ProcessDataCodec.WriteUInt16((ushort)value, buffer, offset);
                    break;
                case ProcessDataFieldKind.Int32:
                    ProcessDataCodec.WriteUInt32(unchecked((uint)(int)value), buffer, offset);
                    break;
                case ProcessDataFieldKind.UInt32:
                    ProcessDataCodec.WriteUInt32((uint)value, buffer, offset);
                    break;
                case ProcessDataFieldKind.Int64:
                    ProcessDataCodec.WriteUInt64(unchecked((ulong)(long)value), buffer, offset);
                    break;
                case ProcessDataFieldKind.UInt64:
                    ProcessDataCodec.WriteUInt64((ulong)value, buffer, offset);
                    break;
                case ProcessDataFieldKind.Single:
                    ProcessDataCodec.WriteSingle((float)value, buffer, offset);
                    break;
                case ProcessDataFieldKind.Double:
                    ProcessDataCodec.WriteDouble((double)value, buffer, offset);
                    break;
                case ProcessDataFieldKind.Boolean:
                    buffer[offset] = ProcessDataCodec.FromBool((bool)value);
                    break;
                case ProcessDataFieldKind.ByteArray:
                    byte[] bytes = (byte[])value;
                    // The length must equal SizeConst exactly; a default struct whose array is
                    // still null cannot be encoded and throws here.
                    if (bytes == null || bytes.Length != field.Size)
                    {
                        throw new ArgumentException("byte[] 字段 " + field.Name + " 长度必须为 " + field.Size + " 字节");
                    }
                    Array.Copy(bytes, 0, buffer, offset, field.Size);
                    break;
                case ProcessDataFieldKind.Enum:
                    // The enum is converted to its underlying integer type and then encoded as
                    // that scalar.
                    EncodeValue(field.UnderlyingField, Convert.ChangeType(value, field.UnderlyingType, System.Globalization.CultureInfo.InvariantCulture), buffer, offset);
                    break;
                case ProcessDataFieldKind.Struct:
                    EncodeStructInto(field.NestedLayout, value, buffer, offset);
                    break;
                default:
                    throw new NotSupportedException("不受支持的字段类型: " + field.Kind + " (字段 " + field.Name + ")");
            }
        }

        // ---------------------------------------------------------------
        // 结构体布局 (反射缓存)
        // ---------------------------------------------------------------

        private static ProcessDataTypeLayout GetLayout(Type type)
        {
            if (type == null) throw new ArgumentNullException(nameof(type));
            return LayoutCache.GetOrAdd(type, BuildLayout);
        }

        /// <summary>
        /// Offsets accumulate from zero without padding. For fields byte A, int B, bool C returned
        /// in that order: A is at 0, B at 1, C at 5, and TotalSize is 6.
        /// </summary>
        private static ProcessDataTypeLayout BuildLayout(Type type)
        {
            StructLayoutAttribute sla = type.StructLayoutAttribute;
            // 校验顺序布局和 Pack=1 (无对齐填充)
            if (sla == null || sla.Value != LayoutKind.Sequential)
            {
                throw new ArgumentException("结构体类型 " + type.FullName + " 必须标注 [StructLayout(LayoutKind.Sequential, Pack=1)] (过程数据结构体映射按顺序偏移编解码)");
            }
            if (sla.Pack != 1)
            {
                throw new ArgumentException("结构体类型 " + type.FullName + " 必须 Pack=1 (无对齐填充): 过程数据结构体映射按声明顺序紧排, Pack=" + sla.Pack + " 会引入填充字节导致偏移错位");
            }
            ProcessDataTypeLayout layout = new ProcessDataTypeLayout { TypeName = type.Name };
            int offset = 0;
            foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (field.IsStatic) continue;
                ProcessDataField built = BuildField(field, offset);
                offset += built.Size;
                layout.Fields.Add(built);
            }
            // A struct with no instance fields totals 0 and is rejected, as is anything over 65536
            // bytes; nested struct sizes count in full.
            if (offset <= 0 || offset > MaxStructSize)
            {
                throw new ArgumentException("结构体大小非法 (须在 1 - " + MaxStructSize + " 字节): " + type.FullName);
            }
            layout.TotalSize = offset;
            return layout;
        }

        private static ProcessDataField BuildField(FieldInfo field, int offset)
        {
            Type fieldType = field.FieldType;
            // Handled before the TypeCode switch because Type.GetTypeCode returns an enum's
            // underlying code, which would otherwise misclassify the field as a plain integer.
            if (fieldType.IsEnum)
            {
                Type underlying = Enum.GetUnderlyingType(fieldType);
                // The underlying field has no FieldInfo; only the outer enum field is read or
                // written by reflection.
                ProcessDataField underlyingField = BuildScalarField(field.Name, underlying, offset, null);
                return new ProcessDataField
                {
                    Name = field.Name,
                    Offset = offset,
                    Kind = ProcessDataFieldKind.Enum,
                    Size = underlyingField.Size,
                    FieldInfo = field,
                    FieldType = fieldType,
                    UnderlyingType = underlying,
                    UnderlyingField = underlyingField
                };
            }

            switch (Type.GetTypeCode(fieldType))
            {
                case TypeCode.Boolean:
                case TypeCode.Byte:
                case TypeCode.SByte:
                case TypeCode.Int16:
                case TypeCode.UInt16:
                case TypeCode.Int32:
                case TypeCode.UInt32:
                case TypeCode.Int64:
                case TypeCode.UInt64:
                case TypeCode.Single:
                case TypeCode.Double:
                    return BuildScalarField(field.Name, fieldType, offset, field);
                case TypeCode.Char:
                    throw new NotSupportedException("结构体字段不支持 char (字段 " + field.Name + "); 请改用 ushort (PROFINET 字符以字节序传输)");
                case TypeCode.String:
                    throw new NotSupportedException("结构体字段不支持 string (字段 " + field.Name + "); 过程映像为定长字节区, 请用定长 byte[]");
                default:
                    // Only byte arrays are accepted; any other array is not a value type and
                    // reaches the final throw.
                    if (fieldType.IsArray && fieldType.GetElementType() == typeof(byte))
                    {
                        MarshalAsAttribute marshalAs = (MarshalAsAttribute)Attribute.GetCustomAttribute(field, typeof(MarshalAsAttribute), inherit: false);
                        if (marshalAs == null || marshalAs.Value != UnmanagedType.ByValArray || marshalAs.SizeConst <= 0)
                        {
                            throw new ArgumentException("byte[] 字段 " + field.Name + " 必须标注 [MarshalAs(UnmanagedType.ByValArray, SizeConst=N)] 定长数组");
                        }
                        return new ProcessDataField
                        {
                            Name = field.Name,
                            Offset = offset,
                            Kind = ProcessDataFieldKind.ByteArray,
                            Size = marshalAs.SizeConst,
                            FieldInfo = field,
                            FieldType = fieldType
                        };
                    }
                    if (fieldType.IsValueType && !fieldType.IsPrimitive)
                    {
                        // Nested types go through GetLayout, so they must meet the same
                        // Sequential, Pack=1 and size rules, and their layout is cached too.
                        ProcessDataTypeLayout nested = GetLayout(fieldType);
                        return new ProcessDataField
                        {
                            Name = field.Name,
                            Offset = offset,
                            Kind = ProcessDataFieldKind.Struct,
                            Size = nested.TotalSize,
                            FieldInfo = field,
                            FieldType = fieldType,
                            NestedLayout = nested
                        };
                    }
                    throw new NotSupportedException("结构体字段类型不受支持: " + fieldType.Name + " (字段 " + field.Name + "); 支持: 数值 / bool / 枚举 / 定长 byte[] / 嵌套结构体");
            }
        }

        /// <summary>
        /// Sizes are fixed per kind and do not depend on platform; bool is always one byte here.
        /// </summary>
        private static ProcessDataField BuildScalarField(string name, Type type, int offset, FieldInfo field)
        {
            ProcessDataFieldKind kind;
            int size;
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Boolean: kind = ProcessDataFieldKind.Boolean; size = 1; break;
                case TypeCode.Byte: kind = ProcessDataFieldKind.Byte; size = 1; break;
                case TypeCode.SByte: kind = ProcessDataFieldKind.SByte; size = 1; break;
                case TypeCode.Int16: kind = ProcessDataFieldKind.Int16; size = 2; break;
                case TypeCode.UInt16: kind = ProcessDataFieldKind.UInt16; size = 2; break;
                case TypeCode.Int32: kind = ProcessDataFieldKind.Int32; size = 4; break;
                case TypeCode.UInt32: kind = ProcessDataFieldKind.UInt32; size = 4; break;
                case TypeCode.Int64: kind = ProcessDataFieldKind.Int64; size = 8; break;
                case TypeCode.UInt64: kind = ProcessDataFieldKind.UInt64; size = 8; break;
                case TypeCode.Single: kind = ProcessDataFieldKind.Single; size = 4; break;
                case TypeCode.Double: kind = ProcessDataFieldKind.Double; size = 8; break;
                default:
                    throw new NotSupportedException("不受支持的字段类型: " + type.Name + " (字段 " + name + ")");
            }
            return new ProcessDataField
            {
                Name = name,
                Offset = offset,
                Kind = kind,
                Size = size,
                FieldInfo = field
            };
        }

        private static void ValidateLayoutRange(int size, int bufferLength, int offset, string typeName)
        {
            // With offset 4, size 4 and buffer length 6, 4 + 4 > 6, so this throws.
            if (offset < 0 || offset + size > bufferLength)
            {
                throw new ArgumentOutOfRangeException(nameof(bufferLength), "结构体 " + typeName + " (大小 " + size + ") 越界: offset=" + offset + ", buffer=" + bufferLength);
            }
        }

        private static void ValidateFieldRange(ProcessDataField field, int bufferLength, int offset)
        {
            if (offset < 0 || offset + field.Size > bufferLength)
            {
                throw new ArgumentOutOfRangeException(nameof(bufferLength), "字段 " + field.Name + " (大小 " + field.Size + ") 越界: offset=" + offset + ", buffer=" + bufferLength);
            }
        }

        internal enum ProcessDataFieldKind
        {
            Byte,
            SByte,
            Int16,
            UInt16,
            Int32,
            UInt32,
            Int64,
            UInt64,
            Single,
            Double,
            Boolean,
            ByteArray,
            Enum,
            Struct
        }

        /// <summary>
        /// Offset is relative to the start of the enclosing struct. UnderlyingType and
        /// UnderlyingField are set only for Enum fields, and NestedLayout only for Struct fields.
        /// </summary>
        internal sealed class ProcessDataField
        {
            internal string Name;
            internal int Offset;
            internal ProcessDataFieldKind Kind;
            internal int Size;
            internal FieldInfo FieldInfo;
            internal Type FieldType;
            internal Type UnderlyingType;
            internal ProcessDataField UnderlyingField; // Enum 的底层 field(如 Int32)
            internal ProcessDataTypeLayout NestedLayout;
        }

        /// <summary>
        /// TotalSize is the plain sum of the field sizes, because the layout has no padding.
        /// </summary>
        internal sealed class ProcessDataTypeLayout
        {
            internal string TypeName;
            internal int TotalSize;
            internal List<ProcessDataField> Fields = new List<ProcessDataField>();
        }
    }
}
