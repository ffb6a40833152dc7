/*
 * Converts between flow parameter values and the byte payloads that communication nodes send and
 * receive. Sending filters items with HasUsableSource, picks a value with ResolveSendValue, turns
 * it into bytes with ConvertValue (hex or text in the encoding chosen by ResolveEncoding) and
 * frames it with ApplyDelimiters. Reading turns received bytes back into a string with
 * ConvertReadResult. CommReadTargetWriter then stores the result in a global variable or a flow
 * variable.
 */
using System;
using System.Collections.Generic;
using System.Text;
using SDM.Flow.Abstractions;
using SDM.Flow.Abstractions.Values;
using SDM.Variable.Abstractions;

namespace Plugin.FlowNodes.Comm.Nodes
{
    internal static class CommNodePayloadHelper
    {
        /// <summary>
        /// Runs once before first use of the helper. Registering the code-pages provider lets the
        /// GetEncoding fallback in ResolveEncoding find names such as GBK or GB2312, which .NET
        /// Core does not provide by default.
        /// </summary>
        static CommNodePayloadHelper()
        {
            // 确保开启GBK、GB2312等多字节字符集支持
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }
        public static List<CommWriteBindingItem> UsableSendItems(List<CommWriteBindingItem> items)
            => items.FindAll(item => HasUsableSource(item.Source));

        /// <summary>
        /// A literal is usable when it is a non-blank string or any non-null non-string value.
        /// Every other source kind defers to its own IsEmpty, and null is never usable.
        /// </summary>
        public static bool HasUsableSource(ParamValue? source)
        {
            if (source == null)
                return false;

            if (source is LiteralValue literal)
                return literal.Value is string text ? !string.IsNullOrWhiteSpace(text) : literal.Value != null;

            return !source.IsEmpty;
        }

        /// <summary>
        /// A non-empty ResourceValue with ResourceId "Variable" reads a global variable, and any
        /// other non-empty resource reads the flow variable named by its path. A literal yields its
        /// value, anything else is resolved against the context, and a null literal or null
        /// resolution becomes an empty string.
        /// </summary>
        public static object ResolveSendValue(IFlowContext context, ParamValue source, string address, IVariableService? variableService, string protocolPrefix)
        {
            if (source is ResourceValue resource && !resource.IsEmpty)
            {
                if (resource.ResourceId == "Variable")
                {
                    if (variableService == null)
                        throw new InvalidOperationException("变量未写入：变量系统不可用。");

                    var snapshot = variableService.Get(resource.Path);
                    if (snapshot == null)
                        throw new InvalidOperationException(protocolPrefix + "发送项全局变量不存在: " + address);

                    return snapshot.Value.Value;
                }

                var flowVariableName = resource.Path;
                if (string.IsNullOrWhiteSpace(flowVariableName))
                    throw new InvalidOperationException(protocolPrefix + "发送项流程变量不存在: " + address);

                return context.GetVariable(flowVariableName);
            }

            if (source is LiteralValue literal)
                return literal.Value ?? string.Empty;

            return source.Resolve(context) ?? string.Empty;
        }

        public static byte[] ConvertValue(string encoding, bool isHex, object rawValue)
        {
            var text = rawValue?.ToString() ?? string.Empty;
            if (isHex)
                return HexStringToBytes(text);

            return ResolveEncoding(encoding).GetBytes(text);
        }

        /// <summary>
        /// Delimiters are converted in the same mode as the payload. With isHex true, start "02"
        /// and end "0D 0A" wrap a 3-byte payload into 1 + 3 + 2 = 6 bytes. When both delimiters are
        /// empty, the original array is returned, not a copy.
        /// </summary>
        public static byte[] ApplyDelimiters(byte[] payload, string startDelimiter, string endDelimiter, string encoding, bool isHex)
        {
            var startBytes = ConvertDelimiter(startDelimiter, encoding, isHex);
            var endBytes = ConvertDelimiter(endDelimiter, encoding, isHex);

            if (startBytes.Length == 0 && endBytes.Length == 0)
                return payload;

            var buffer = new byte[startBytes.Length + payload.Length + endBytes.Length];
            if (startBytes.Length > 0)
                Buffer.BlockCopy(startBytes, 0, buffer, 0, startBytes.Length);

            Buffer.BlockCopy(payload, 0, buffer, startBytes.Length, payload.Length);

            if (endBytes.Length > 0)
                Buffer.BlockCopy(endBytes, 0, buffer, startBytes.Length + payload.Length, endBytes.Length);

            return buffer;
        }

        public static byte[] ConvertDelimiter(string? delimiter, string encoding, bool isHex)
        {
            if (string.IsNullOrEmpty(delimiter))
                return Array.Empty<byte>();

            return isHex
                ? HexStringToBytes(delimiter)
                : ResolveEncoding(encoding).GetBytes(delimiter);
        }

        /// <summary>
        /// Spaces and dashes are removed first, so "0A-FF" and "0A FF" both give {0x0A, 0xFF}. The
        /// byte count is half the character count, so an odd trailing character is ignored, and a
        /// non-hex pair makes Convert.ToByte throw a FormatException.
        /// </summary>
        public static byte[] HexStringToBytes(string hex)
        {
            hex = hex.Replace(" ", "").Replace("-", "");
            var bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            }
            return bytes;
        }

        public static System.Text.Encoding ResolveEncoding(string? encodingName)
        {
            if (string.IsNullOrWhiteSpace(encodingName))
                return System.Text.Encoding.UTF8;

            var normalized = encodingName.Trim();
            // Known names match case-insensitively after trimming, and "UNICODE"/"UTF-16" means
            // little-endian. Any other name goes to Encoding.GetEncoding, which throws
            // ArgumentException if no such encoding is registered.
            return normalized.ToUpperInvariant() switch
            {
                "UTF8" or "UTF-8" => System.Text.Encoding.UTF8,
                "ASCII" => System.Text.Encoding.ASCII,
                "UNICODE" or "UTF16" or "UTF-16" => System.Text.Encoding.Unicode,
                "BIGENDIANUNICODE" or "UTF16BE" or "UTF-16BE" => System.Text.Encoding.BigEndianUnicode,
                "UTF32" or "UTF-32" => System.Text.Encoding.UTF32,
                _ => System.Text.Encoding.GetEncoding(normalized)
            };
        }

        /// <summary>
        /// Null or empty data gives an empty string. Hex mode yields uppercase pairs without
        /// separators, so {0x0A, 0xFF} gives "0AFF".
        /// </summary>
        public static object ConvertReadResult(string dataType, string encoding, bool isHex, byte[] data)
        {
            if (data == null || data.Length == 0)
                return string.Empty;

            if (isHex)
                return BitConverter.ToString(data).Replace("-", "");

            return ResolveEncoding(encoding).GetString(data);
        }
    }

    internal static class CommReadTargetWriter
    {
        /// <summary>
        /// A target with ResourceId "Variable" is written as a global variable. Any other non-empty
        /// target is stored as a flow variable under its path, and globalFallback is not applied
        /// there.
        /// </summary>
        public static void Apply(IFlowContext context, IVariableService? variableService, string address, ResourceValue target, string protocolPrefix, object? globalFallback, object? value, string bindingPrefix = "通讯")
        {
            if (target.IsEmpty)
                throw new InvalidOperationException(protocolPrefix + "读取项未配置变量绑定: " + address);

            if (target.ResourceId == "Variable")
            {
                WriteGlobalVariable(variableService, target.Path, address, protocolPrefix, globalFallback, value, bindingPrefix);
                return;
            }

            context.SetVariable(target.Path, value);
        }

        /// <summary>
        /// The reference is resolved through Get, and the snapshot's path is what gets checked and
        /// written. A read-only definition blocks the write, a null value is replaced by
        /// globalFallback, and the write carries origin "Comm".
        /// </summary>
        private static void WriteGlobalVariable(IVariableService? variableService, string? referencePath, string address, string protocolPrefix, object? globalFallback, object? value, string bindingPrefix)
        {
            if (variableService == null)
                throw new InvalidOperationException("变量未写入：变量系统不可用。");

            var snapshot = variableService.Get(referencePath!);

            if (snapshot == null)
                throw new InvalidOperationException(bindingPrefix + "读取目标全局变量不存在: " + address);

            var def = variableService.GetDef(snapshot.Value.Path);
            if (def?.Access == SDM.Variable.Models.VarAccess.ReadOnly)
                throw new InvalidOperationException($"{protocolPrefix}读取目标为只读系统变量，禁止写入: {snapshot.Value.Path} (地址: {address})");

            variableService.Set(snapshot.Value.Path, value ?? globalFallback, new SDM.Variable.Models.WriteOrigin("Comm"));
        }
    }
}
