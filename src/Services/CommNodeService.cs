/*
 * Adapts the core communication service into the service that flow nodes call. Each read and write
 * first looks up the channel's protocol from the scheme of its connection string. Modbus channels
 * use the core Modbus calls, while other channels use raw send and receive, and delimiter-framed
 * reads are assembled chunk by chunk in ReadStreamData. Core async calls are waited on
 * synchronously, and cancellation passes through unlogged. Other failures are logged and rethrown,
 * except that GetChannels and IsConnected log them and return an empty list or false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Plugin.FlowNodes.Comm.Nodes;
using SDM.Core.Abstractions;
using SDM.Flow.Abstractions;
using SDM.Plugin.SDK.Registration;

namespace Plugin.FlowNodes.Comm.Services
{
    /// <summary>
    /// 通讯节点服务实现：将 Core.ICommService 适配为 Flow.ICommNodeService
    /// </summary>
    [Singleton<ICommNodeService>]
    public class CommNodeService : ICommNodeService
    {
        /// <summary>
        /// The only instance state; no per-channel data is kept here, so connection state lives in
        /// the core service.
        /// </summary>
        private readonly ICommService _commService;
        /// <summary>
        /// Optional; every log call is null-conditional, so the service works without a logger.
        /// </summary>
        private readonly ILogService? _logger;

        public CommNodeService(ICommService commService, ILogService? logger = null)
        {
            _commService = commService;
            _logger = logger;
        }

        /// <summary>
        /// 获取所有配置的通讯通道
        /// </summary>
        public IReadOnlyList<CommChannelDescriptor> GetChannels()
        {
            try
            {
                var channels = _commService.GetChannelDefinitions();

                return channels.Select(def => new CommChannelDescriptor
                {
                    ChannelKey = def.Key,
                    Name = def.Name,
                    Protocol = GetProtocolFromConnectionString(def.ConnectionString),
                    ConnectionString = def.ConnectionString
                }).ToList();
            }
            catch (Exception ex)
            {
                // Any failure, including in the projection, which runs inside the try because of
                // ToList, is reported as no channels rather than thrown.
                _logger?.Error("获取通讯通道失败", ex);
                return new List<CommChannelDescriptor>();
            }
        }

        /// <summary>
        /// 连接指定通道
        /// </summary>
        public async Task ConnectAsync(string channelKey, CancellationToken ct = default)
        {
            try
            {
                await _commService.ConnectAsync(channelKey, ct);
            }
            catch (Exception ex)
            {
                _logger?.Error($"连接通道失败: {channelKey}", ex);
                // Logged here, then rethrown unchanged so callers still see the original
                // exception.
                throw;
            }
        }

        /// <summary>
        /// 断开指定通道
        /// </summary>
        public async Task DisconnectAsync(string channelName, CancellationToken ct = default)
        {
            try
            {
                await _commService.DisconnectAsync(channelName, ct);
            }
            catch (Exception ex)
            {
                _logger?.Error($"断开通道失败: {channelName}", ex);
                throw;
            }
        }

        /// <summary>
        /// 检查通道是否已连接
        /// </summary>
        public bool IsConnected(string channelName)
        {
            try
            {
                return _commService.IsChannelConnected(channelName);
            }
            catch (Exception ex)
            {
                _logger?.Error($"检查通道连接状态失败: {channelName}", ex);
                // A failed status check is treated as disconnected.
                return false;
            }
        }

        /// <summary>
        /// 读取数据（根据配置的明细项）
        /// </summary>
        public byte[] Read(string channelName, CommReadItemDef item)
        {
            return Read(channelName, item, CancellationToken.None);
        }

        public byte[] Read(string channelName, CommReadItemDef item, CancellationToken ct)
        {
            try
            {
                // Checked before the protocol lookup and again after the Modbus read, because
                // ModbusRead takes no token.
                ct.ThrowIfCancellationRequested();
                var protocol = GetChannelProtocol(channelName);
                if (IsModbusProtocol(protocol))
                {
                    var modbusResult = ModbusRead(channelName, item);
                    ct.ThrowIfCancellationRequested();
                    return modbusResult;
                }

                // Without delimiters, a non-Modbus read returns exactly one receive result.
                // GetAwaiter().GetResult() blocks the caller and rethrows the original exception
                // rather than an AggregateException.
                return _commService.ReceiveAsync(channelName, ct).GetAwaiter().GetResult();
            }
            catch (OperationCanceledException)
            {
                // Caught ahead of the general handler so cancellation is not logged as an error.
                throw;
            }
            catch (Exception ex)
            {
                _logger?.Error($"读取通道失败: {channelName}", ex);
                throw;
            }
        }

        public byte[] Read(string channelName, CommReadItemDef item, string startDelimiter, string endDelimiter, bool loopWait, int timeoutMs)
        {
            return Read(channelName, item, startDelimiter, endDelimiter, loopWait, timeoutMs, CancellationToken.None);
        }

        /// <summary>
        /// Routes like the simpler overload, but non-Modbus channels go through ReadStreamData with
        /// the delimiters, wait mode and timeout. Modbus reads ignore those four arguments.
        /// </summary>
        public byte[] Read(string channelName, CommReadItemDef item, string startDelimiter, string endDelimiter, bool loopWait, int timeoutMs, CancellationToken ct)
        {
            try
            {
                ct.ThrowIfCancellationRequested();
                var protocol = GetChannelProtocol(channelName);
                if (IsModbusProtocol(protocol))
                {
                    var modbusResult = ModbusRead(channelName, item);
                    ct.ThrowIfCancellationRequested();
                    return modbusResult;
                }

                return ReadStreamData(channelName, item, startDelimiter, endDelimiter, loopWait, timeoutMs, ct);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                _logger?.Error($"读取通道失败: {channelName}", ex);
                throw;
            }
        }

        public void Write(string channelName, CommWriteItemDef item, byte[] value)
        {
            Write(channelName, item, value, CancellationToken.None);
        }

        public void Write(string channelName, CommWriteItemDef item, byte[] value, CancellationToken ct)
        {
            try
            {
                ct.ThrowIfCancellationRequested();
                var protocol = GetChannelProtocol(channelName);
                if (IsModbusProtocol(protocol))
                {
                    ModbusWrite(channelName, item, value);
                    ct.ThrowIfCancellationRequested();
                    return;
                }

                // Non-Modbus channels get the bytes exactly as given, so any framing must already
                // be in the payload.
                _commService.SendAsync(channelName, value, ct).GetAwaiter().GetResult();
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                _logger?.Error($"写入通道失败: {channelName}", ex);
                throw;
            }
        }

        /// <summary>
        /// Modbus 读取：使用库的带类型读取，按元素数量返回字节流
        /// </summary>
        private byte[] ModbusRead(string channelName, CommReadItemDef item)
        {
            // A Length of 0 or less reads a single element; Length 4 reads four.
            var quantity = item.Length > 0 ? item.Length : 1; // 位数量或 16位寄存器数

            return _commService.ReadModbus(channelName, item.Address, quantity);
        }

        /// <summary>
        /// 读取带类型的 Modbus 数据（保留原始类型信息）
        /// </summary>
        public object? ReadModbusTyped(string channelName, CommReadItemDef item, CancellationToken ct = default)
        {
            // Unlike Read, this method checks no protocol and logs nothing. The token is only
            // checked around the blocking typed call.
            ct.ThrowIfCancellationRequested();
            var quantity = item.Length > 0 ? item.Length : 1;
            var typed = _commService.ReadModbusTyped(channelName, item.Address, item.DataType, quantity);
            ct.ThrowIfCancellationRequested();
            return typed;
        }

        /// <summary>
        /// Modbus 写入：使用库的带类型写入
        /// </summary>
        private void ModbusWrite(string channelName, CommWriteItemDef item, byte[] value)
        {
            // Other data types expect the payload to be the scalar's text in UTF-8, such as the
            // bytes of "123".
            if (item.IsHex || item.DataType == "String")
            {
                // Hex 模式或字符串类型：直接调用字节流接口
                _commService.WriteModbus(channelName, item.Address, value);
            }
            else
            {
                // 标量类型写入：把 byte[] 转回字符串再调用带类型写入
                _commService.WriteModbusTyped(channelName, item.Address, item.DataType, Encoding.UTF8.GetString(value));
            }
        }

        /// <summary>
        /// 读取串口/TCP数据流
        /// </summary>
        private byte[] ReadStreamData(string channelName, CommReadItemDef item, string startDelimiter, string endDelimiter, bool loopWait, int timeoutMs, CancellationToken ct)
        {
            // This cap applies only when no end delimiter is found, and 0 or less means 1024.
            int length = item.Length > 0 ? item.Length : 1024;
            
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            var startBytes = CommNodePayloadHelper.ConvertDelimiter(startDelimiter, item.Encoding, item.IsHex);
            var endBytes = CommNodePayloadHelper.ConvertDelimiter(endDelimiter, item.Encoding, item.IsHex);
            var buffer = new List<byte>();
            // With no start delimiter the frame counts as started, so every chunk goes straight
            // into the buffer.
            var startMatched = startBytes.Length == 0;

            while (true)
            {
                ct.ThrowIfCancellationRequested();
                // Each receive gets the time left from the overall timeout, clamped to at least 1
                // ms because CancelAfter rejects negative delays other than -1. With timeoutMs 500
                // and 620 ms elapsed, the delay is 1 ms. A timeoutMs of 0 or less means no limit.
                var remainingTimeout = timeoutMs > 0
                    ? Math.Max(1, timeoutMs - (int)stopwatch.ElapsedMilliseconds)
                    : -1;
                // A new linked source per attempt lets the deadline cancel only this receive while
                // the caller's token still cancels the whole read. Disposing it each pass releases
                // its timer.
                using var attemptCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                if (remainingTimeout != -1)
                {
                    attemptCts.CancelAfter(remainingTimeout);
                }

                var chunk = _commService.ReceiveAsync(channelName, attemptCts.Token).GetAwaiter().GetResult();
                if (chunk.Length == 0)
                {
                    if (loopWait)
                    {
                        continue;
                    }

                    return Array.Empty<byte>();
                }

                if (!startMatched)
                {
                    // The start delimiter is searched only within the current chunk. A chunk
                    // without it is discarded, and bytes before the delimiter are never kept.
                    var startIndex = IndexOfSequence(chunk, startBytes);
                    if (startIndex < 0)
                    {
                        if (loopWait)
                        {
                            continue;
                        }

                        return Array.Empty<byte>();
                    }

                    startMatched = true;
                    var afterStart = startIndex + startBytes.Length;
                    if (afterStart < chunk.Length)
                    {
                        buffer.AddRange(chunk.Skip(afterStart));
                    }
                }
                else
                {
                    buffer.AddRange(chunk);
                }

                // When the end delimiter is in the buffer, everything before it is returned
                // without the length cap, and the delimiter and anything after it are dropped.
                // Without loopWait, a missing end falls through to return what is buffered.
                if (endBytes.Length > 0)
                {
                    var endIndex = IndexOfSequence(buffer, endBytes);
                    if (endIndex >= 0)
                    {
                        return buffer.Take(endIndex).ToArray();
                    }

                    if (loopWait)
                    {
                        continue;
                    }
                }

                // Returns at most length bytes, so with length 8 and 12 buffered bytes the last 4
                // are dropped.
                if (buffer.Count > 0)
                {
                    return buffer.Take(length).ToArray();
                }

                if (!loopWait)
                {
                    return Array.Empty<byte>();
                }
            }
        }

        /// <summary>
        /// Finds the first match by brute force. An empty pattern matches at 0, a pattern longer
        /// than the source gives -1, and source {1,2,3,2,3} with pattern {2,3} gives 1.
        /// </summary>
        private static int IndexOfSequence(IReadOnlyList<byte> source, IReadOnlyList<byte> pattern)
        {
            if (pattern.Count == 0)
            {
                return 0;
            }

            for (int i = 0; i <= source.Count - pattern.Count; i++)
            {
                var matched = true;
                for (int j = 0; j < pattern.Count; j++)
                {
                    if (source[i + j] != pattern[j])
                    {
                        matched = false;
                        break;
                    }
                }

                if (matched)
                {
                    return i;
                }
            }

            return -1;
        }

        private string GetChannelProtocol(string channelName)
        {
            try
            {
                var channels = _commService.GetChannelDefinitions();
                // Keys match case-insensitively. An unknown key yields "unknown", which sends the
                // call down the raw stream path.
                var def = channels.FirstOrDefault(c => string.Equals(c.Key, channelName, StringComparison.OrdinalIgnoreCase));
                return def != null ? GetProtocolFromConnectionString(def.ConnectionString) : "unknown";
            }
            catch (Exception ex)
            {
                // A failed lookup must not send a Modbus channel down the raw stream path.
                _logger?.Error($"读取通道定义失败: {channelName}", ex);
                throw;
            }
        }

        private static bool IsModbusProtocol(string protocol)
        {
            return string.Equals(protocol, "modbus-tcp", StringComparison.OrdinalIgnoreCase)
                || string.Equals(protocol, "modbus-rtu", StringComparison.OrdinalIgnoreCase);
        }

        private static string GetProtocolFromConnectionString(string connectionString)
        {
            try
            {
                if (Uri.TryCreate(connectionString, UriKind.Absolute, out var uri))
                {
                    return uri.Scheme.ToLowerInvariant();
                }

                return "unknown";
            }
            catch
            {
                return "unknown";
            }
        }
    }
}
