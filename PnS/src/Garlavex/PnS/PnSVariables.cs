/*
 * Turns the SlotLayout section of a PnSConfig run-configuration XML into a flat list of process
 * variables. Each variable gets a slot-relative offset, an absolute image offset and an I/Q
 * address string. ParseFromFile loads the document, and Parse checks the root and finds
 * SlotLayout. BuildFromSlotLayout walks modules and submodules in document order while
 * accumulating separate input and output image offsets, and BuildVariable derives each variable.
 * AddVariable stores each one in both the list and a case-insensitive name index, which
 * GetVariable and SuggestVariables read afterwards.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml.Linq;

namespace Garlavex.PnS
{
    // 过程变量: 名称为 <模块.子模块.IO 项名称>, 由 <SlotLayout> 逐项逆推.
    public sealed class PnSVariable
    {
        /// <summary>
        /// Built as module, submodule and item name joined by '.', e.g. "Drive.Sub1.Speed".
        /// </summary>
        public string Name { get; internal set; } = string.Empty;

        /// <summary>
        /// Byte, word or double-word address such as "IB5", "QW6" or "ID8"; BuildVariable decides
        /// when W or D is used.
        /// </summary>
        public string Address { get; internal set; } = string.Empty;

        /// <summary>
        /// Always bit 0 of the first byte, e.g. "I5.0".
        /// </summary>
        public string BitAddress { get; internal set; } = string.Empty;

        public PnSAddressDataType DataType { get; internal set; } = PnSAddressDataType.Byte;

        public PnSIoDirection Direction { get; internal set; } = PnSIoDirection.Input;

        // 物理寻址坐标
        public ushort Slot { get; internal set; }

        /// <summary>
        /// Subslot number, parsed as a non-zero ushort.
        /// </summary>
        public ushort Subslot { get; internal set; }

        /// <summary>
        /// Byte offset inside the submodule's input or output length, not inside the whole image.
        /// </summary>
        public int Offset { get; internal set; }

        /// <summary>
        /// Length in bytes, at least 1.
        /// </summary>
        public int Length { get; internal set; }

        // 过程映像绝对偏移
        public int ImageOffset { get; internal set; }

        public override string ToString()
        {
            return Name + " = " + Address;
        }
    }

    // 变量容器
    //
    // 自运行配置 XML <PnSConfig> 段的 <SlotLayout> 节一次性解析,
    // 逆推为平级的变量列表 (.All) 与名称索引 (.GetVariable). 解析完成后只读.
    public sealed class PnSVariables
    {
        private const char LevelSeparator = '.';

        private readonly List<PnSVariable> _variables = new List<PnSVariable>();
        /// <summary>
        /// Case-insensitive; when names repeat, the first variable added wins here while _variables
        /// keeps all of them.
        /// </summary>
        private readonly Dictionary<string, PnSVariable> _byName = new Dictionary<string, PnSVariable>(StringComparer.OrdinalIgnoreCase);

        public int Count
        {
            get
            {
                return _variables.Count;
            }
        }

        public IReadOnlyList<PnSVariable> All
        {
            get
            {
                // The internal list itself, in document order, not a sorted copy.
                return _variables;
            }
        }

        // 自 xmlPath 加载运行配置并逆推 <SlotLayout>.
        public static PnSVariables ParseFromFile(string xmlPath)
        {
            if (string.IsNullOrWhiteSpace(xmlPath))
            {
                throw new ArgumentException("配置 XML 路径不能为空", "xmlPath");
            }

            if (!File.Exists(xmlPath))
            {
                throw new FileNotFoundException("运行配置 XML 不存在: " + xmlPath);
            }

            XDocument document;
            try
            {
                // Any load failure, including malformed XML, is rethrown as
                // InvalidOperationException with the original as inner exception.
                document = XDocument.Load(xmlPath);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    "运行配置 XML 加载失败: " + xmlPath + " (" + ex.GetType().Name + ": " + ex.Message + ")", ex);
            }

            PnSVariables variables = new PnSVariables();
            variables.Parse(document);
            return variables;
        }

        /// <summary>
        /// Example: "Drive.Sub" matches variables whose first segment is "Drive" (case-insensitive)
        /// and whose second segment starts with "Sub". "Drive." lists every variable under "Drive",
        /// and a blank prefix returns everything sorted.
        /// </summary>
        public IReadOnlyList<PnSVariable> SuggestVariables(string prefix)
        {
            List<PnSVariable> result = new List<PnSVariable>();
            if (string.IsNullOrWhiteSpace(prefix))
            {
                result.AddRange(_variables);
                Sort(result);
                return result;
            }

            // Empty segments are dropped, so "Drive..Sub" acts like "Drive.Sub" and "." acts like
            // a blank prefix.
            List<string> segments = new List<string>();
            foreach (string segment in prefix.Split(LevelSeparator))
            {
                if (segment.Length > 0)
                {
                    segments.Add(segment);
                }
            }

            if (segments.Count == 0)
            {
                result.AddRange(_variables);
                Sort(result);
                return result;
            }

            // 尾随分隔符表示 "列层级子项"; 否则最后一段为前缀过滤.
            bool atLevelBoundary = prefix.EndsWith(LevelSeparator.ToString(), StringComparison.Ordinal);
            // The number of leading segments that must match exactly; without a trailing separator
            // the last segment serves as a filter instead.
            int nameSegmentCount = atLevelBoundary ? segments.Count : segments.Count - 1;
            string? lastFilter = atLevelBoundary ? null : segments[segments.Count - 1];

            foreach (PnSVariable variable in _variables)
            {
                string[] nameSegments = variable.Name.Split(LevelSeparator);
                // A name needs at least one segment beyond the matched ones, so "Drive.Sub1."
                // lists "Drive.Sub1.Speed" but not a two-segment name "Drive.Sub1".
                if (nameSegments.Length <= nameSegmentCount)
                {
                    continue;
                }

                if (!SegmentsEqual(nameSegments, segments, nameSegmentCount))
                {
                    continue;
                }

                // 非层级边界时按最后一段前缀过滤.
                if (!atLevelBoundary && !nameSegments[nameSegmentCount].StartsWith(lastFilter!, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                result.Add(variable);
            }

            Sort(result);
            return result;
        }

        public PnSVariable? GetVariable(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return null;
            }

            PnSVariable? variable;
            // The lookup trims the name and ignores case; it returns null for blank or unknown
            // names.
            return _byName.TryGetValue(name.Trim(), out variable) ? variable : null;
        }

        // XML 解析与 <SlotLayout> 逆推
        //
        // 段为 <PnSConfig> > <SlotLayout> > <Module>(按 Slot) > <Submodule>(按 Subslot) > <IoItem>(Offset, Length).
        // 变量名称按 "<模块名>.<子模块名>.<IO 项名称>", 槽位内相对偏移逆推为过程映像绝对偏移.
        // 缺失 SlotLayout 节时变量容器为空.
        private void Parse(XDocument document)
        {
            XElement? root = document.Root;
            // Only the local name is checked; the root's namespace is then used for every child
            // element lookup.
            if (root == null || root.Name.LocalName != "PnSConfig")
            {
                throw new InvalidOperationException("运行配置 XML 根节点必须为 <PnSConfig>");
            }

            XNamespace ns = root.Name.Namespace;
            XElement? layout = root.Element(ns + "SlotLayout");
            if (layout == null)
            {
                // 未声明 SlotLayout: 空变量区
                return;
            }

            BuildFromSlotLayout(layout, ns);
        }

        // 按 <SlotLayout> 逆推为变量, 输入/输出映像偏移按子模块顺序累加.
        private void BuildFromSlotLayout(XElement layout, XNamespace ns)
        {
            // The counters run across all modules, so image offsets are absolute in document
            // order, kept separately for input and output.
            int inputImageOffset = 0;
            int outputImageOffset = 0;
            foreach (XElement module in layout.Elements(ns + "Module"))
            {
                string? slotText = (string?)module.Attribute("Slot");
                ushort slot;
                // NumberStyles.None rejects signs, spaces and separators, and slot 0 is rejected
                // as well.
                if (!ushort.TryParse(slotText, NumberStyles.None, CultureInfo.InvariantCulture, out slot) || slot == 0)
                {
                    throw new InvalidOperationException("运行配置 XML 模块槽位号无效: " + (slotText ?? "(缺失)"));
                }

                string moduleName = ReadElementText(module, ns + "Name", "Slot" + slot.ToString(CultureInfo.InvariantCulture));
                ushort? moduleInputLength = ParseXmlUshort((string?)module.Element(ns + "InputLength"));
                ushort? moduleOutputLength = ParseXmlUshort((string?)module.Element(ns + "OutputLength"));

                foreach (XElement submodule in module.Elements(ns + "Submodule"))
                {
                    string? subslotText = (string?)submodule.Attribute("Subslot");
                    ushort subslot;
                    if (!ushort.TryParse(subslotText, NumberStyles.None, CultureInfo.InvariantCulture, out subslot) || subslot == 0)
                    {
                        throw new InvalidOperationException("运行配置 XML 子模块槽位号无效: " + (subslotText ?? "(缺失)"));
                    }

                    string subName = ReadElementText(submodule, ns + "Name", "Subslot" + subslot.ToString(CultureInfo.InvariantCulture));

                    // 输入/输出长度缺省取模块级
                    ushort subInputLength = ParseXmlUshort((string?)submodule.Element(ns + "InputLength")) ?? (moduleInputLength ?? 0);
                    ushort subOutputLength = ParseXmlUshort((string?)submodule.Element(ns + "OutputLength")) ?? (moduleOutputLength ?? 0);

                    int itemIndex = 0;
                    foreach (XElement item in submodule.Elements(ns + "IoItem"))
                    {
                        AddVariable(BuildVariable(moduleName, subName, slot, subslot, itemIndex, item, ns,
                            subInputLength, subOutputLength, inputImageOffset, outputImageOffset));
                        itemIndex++;
                    }

                    // A submodule always advances the image by its full length, whatever its items
                    // cover: with input lengths 4 and 2, the second submodule's items start at
                    // input offset 4.
                    inputImageOffset += subInputLength;
                    outputImageOffset += subOutputLength;
                }
            }
        }

        private static PnSVariable BuildVariable(string moduleName, string subName, ushort slot, ushort subslot,
            int itemIndex, XElement item, XNamespace ns, ushort inputLength, ushort outputLength,
            int inputImageOffset, int outputImageOffset)
        {
            // Unnamed items are numbered from 1 within the submodule, e.g. "Io3" for the third.
            string itemName = ReadElementText(item, ns + "Name", "Io" + (itemIndex + 1).ToString(CultureInfo.InvariantCulture));
            // Any Direction other than "Output", including a missing one, makes an input item.
            bool isOutput = string.Equals((string?)item.Attribute("Direction"), "Output", StringComparison.OrdinalIgnoreCase);

            int slotOffset = ParseXmlInt((string?)item.Attribute("Offset")) ?? 0;
            // Unparseable values count as missing. Length="-1" fails the None-style parse and
            // becomes 1, so only "0" reaches the check below.
            int length = ParseXmlInt((string?)item.Attribute("Length")) ?? 1;
            if (length <= 0)
            {
                throw new InvalidOperationException("运行配置 XML IoItem 长度必须大于 0: " + itemName);
            }

            int slotSize = isOutput ? outputLength : inputLength;
            // Example: in a 4-byte input area, Offset 3 with Length 2 ends at 5 and is rejected.
            if (slotOffset < 0 || slotOffset + length > slotSize)
            {
                throw new InvalidOperationException(
                    "运行配置 XML IoItem 越界 (" + itemName + ": 偏移 " + slotOffset.ToString()
                    + ", 长度 " + length.ToString() + " 超出 " + (isOutput ? "输出" : "输入") + "映像 "
                    + slotSize.ToString() + " 字节)");
            }

            // Example: input image offset 4 plus item offset 2 gives 6.
            int imageOffset = (isOutput ? outputImageOffset : inputImageOffset) + slotOffset;

            // 绝对地址: 输出项前缀 Q, 输入项前缀 I; 对齐的 2/4 字节项落 W/D
            string prefix = isOutput ? "Q" : "I";
            string address = prefix + "B" + imageOffset.ToString(CultureInfo.InvariantCulture);
            PnSAddressDataType dataType = PnSAddressDataType.Byte;
            // Example: offset 6 with length 2 gives "IW6" as Word. Offset 6 with length 4 is not
            // 4-aligned and stays "IB6" as Byte, as does any other length.
            if (length == 2 && imageOffset % 2 == 0)
            {
                address = prefix + "W" + imageOffset.ToString(CultureInfo.InvariantCulture);
                dataType = PnSAddressDataType.Word;
            }
            else if (length == 4 && imageOffset % 4 == 0)
            {
                address = prefix + "D" + imageOffset.ToString(CultureInfo.InvariantCulture);
                dataType = PnSAddressDataType.DWord;
            }

            PnSVariable variable = new PnSVariable();
            variable.Name = moduleName + LevelSeparator + subName + LevelSeparator + itemName;
            variable.Address = address;
            variable.BitAddress = prefix + imageOffset.ToString(CultureInfo.InvariantCulture) + ".0";
            variable.DataType = dataType;
            variable.Direction = isOutput ? PnSIoDirection.Output : PnSIoDirection.Input;
            variable.Slot = slot;
            variable.Subslot = subslot;
            variable.Offset = slotOffset;
            variable.Length = length;
            variable.ImageOffset = imageOffset;
            return variable;
        }

        private void AddVariable(PnSVariable variable)
        {
            _variables.Add(variable);
            if (!_byName.ContainsKey(variable.Name))
            {
                _byName[variable.Name] = variable;
            }
        }

        private static string ReadElementText(XElement parent, XName name, string fallback)
        {
            string? value = (string?)parent.Element(name);
            // Blank or missing names fall back to the default; other names are trimmed.
            return string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
        }

        private static bool SegmentsEqual(string[] nameSegments, List<string> segments, int count)
        {
            for (int index = 0; index < count; index++)
            {
                if (!string.Equals(nameSegments[index], segments[index], StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }

            return true;
        }

        private static void Sort(List<PnSVariable> list)
        {
            // Orders by slot, subslot, direction (enum order), slot-relative offset, then name by
            // ordinal comparison.
            list.Sort((a, b) =>
            {
                int compare = a.Slot.CompareTo(b.Slot);
                if (compare != 0) return compare;
                compare = a.Subslot.CompareTo(b.Subslot);
                if (compare != 0) return compare;
                compare = a.Direction.CompareTo(b.Direction);
                if (compare != 0) return compare;
                compare = a.Offset.CompareTo(b.Offset);
                if (compare != 0) return compare;
                return string.CompareOrdinal(a.Name, b.Name);
            });
        }

        private static ushort? ParseXmlUshort(string? text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }

            ushort value;
            // Values outside ushort range or with signs return null, so the caller falls back. For
            // example, a submodule InputLength="70000" uses the module-level length.
            return ushort.TryParse(text!.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out value) ? value : null;
        }

        private static int? ParseXmlInt(string? text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }

            int value;
            return int.TryParse(text!.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out value) ? value : null;
        }
    }
}
