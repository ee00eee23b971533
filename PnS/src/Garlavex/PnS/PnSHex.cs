/*
 * Converts bytes to lowercase hex and normalizes, validates and compares 64-character hex strings
 * used as machine codes and SHA-256 digests. Both normalizers lower-case the input, then require
 * IsHex64 to pass and return an empty string otherwise. The comparison methods treat that empty
 * result as a mismatch.
 */
using System;
using System.Globalization;
using System.Text;

namespace Garlavex.PnS;

/// <summary>
/// 机器码 / SHA-256 十六进制串的合法性判定与归一化
/// 合法形态 = 64 字符小写 hex; 不合法时归一化结果为空串
/// </summary>
internal static class PnSHex
{
    /// <summary>
    /// byte[] 转小写十六进制串 (如 1A2B3C -> "1a2b3c")
    /// </summary>
    internal static string ToLowerHex(byte[] bytes)
    {
        if (bytes is null || bytes.Length is 0)
        {
            return "";
        }

        var builder = new StringBuilder(bytes.Length * 2);
        int index;

        for (index = 0; index < bytes.Length; index++)
        {
            // Each byte becomes exactly two digits, so the output is twice the input length; for
            // example, {0x0A, 0xFF} gives "0aff".
            builder.Append(bytes[index].ToString("x2", CultureInfo.InvariantCulture));
        }

        return builder.ToString();
    }

    /// <summary>
    /// 机器码归一化 -- trim 后小写; 合法返回归一化串, 不合法返回空串
    /// </summary>
    internal static string NormalizeMachineId(string? value)
    {
        if (value is null)
        {
            return "";
        }

        // Unlike NormalizeSha256Hex, this does not remove inner whitespace, dashes or a 0x prefix,
        // so such input fails IsHex64.
        var text = value.Trim().ToLowerInvariant();
        return IsHex64(text) ? text : "";
    }

    /// <summary>
    /// 两机器码归一化后是否相同 (trim + 大小写无关; 不合法时为 false)
    /// </summary>
    internal static bool SameMachineId(string? a, string? b)
    {
        var left = NormalizeMachineId(a);
        var right = NormalizeMachineId(b);

        // Checking only the left side is enough, because equal strings have equal length, so two
        // invalid inputs that both normalize to "" never count as the same.
        return left.Length > 0 && string.Equals(left, right, StringComparison.Ordinal);
    }

    /// <summary>
    /// SHA-256 十六进制串归一化: trim, 去 0x 前缀, 去 '-' 与空白, 小写
    /// 不是 64 字符 hex 返回空串
    /// </summary>
    internal static string NormalizeSha256Hex(string? value)
    {
        if (value is null)
        {
            return "";
        }

        var text = value.Trim();
        if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
        {
            // The prefix is removed once, and only from the start of the trimmed text.
            text = text.Substring(2);
        }

        var builder = new StringBuilder(text.Length);
        int index;
        for (index = 0; index < text.Length; index++)
        {
            var ch = text[index];
            // Separators are dropped before validation, so "0xAB-CD…" with 60 more hex digits
            // normalizes to a 64-character "abcd…" string.
            if (ch is '-' or ' ' or '\t' or '\r' or '\n')
            {
                continue;
            }

            builder.Append(char.ToLowerInvariant(ch));
        }

        var normalized = builder.ToString();
        return IsHex64(normalized) ? normalized : "";
    }

    internal static bool IsSha256Hex(string? value)
    {
        return NormalizeSha256Hex(value).Length > 0;
    }

    internal static bool SameSha256Hex(string? a, string? b)
    {
        var left = NormalizeSha256Hex(a);
        var right = NormalizeSha256Hex(b);

        return left.Length > 0 && string.Equals(left, right, StringComparison.Ordinal);
    }

    static bool IsHex64(string text)
    {
        if (text.Length is not 64)
        {
            return false;
        }

        int index;
        for (index = 0; index < text.Length; index++)
        {
            var ch = text[index];
            // Only lowercase letters pass, which is why both normalizers lower-case the text
            // before calling this.
            if (ch is not (>= '0' and <= '9' or >= 'a' and <= 'f'))
            {
                return false;
            }
        }

        return true;
    }
}
