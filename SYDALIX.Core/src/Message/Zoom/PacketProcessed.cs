/*
 * Builds the Zoom message with function code 0x04 and an empty body: F0 52 00 deviceId 04 F7.
 */
namespace SYDALIX.Core.Message.Zoom
{
    /// <summary>
    /// パケット受信許可／フロー制御許可
    /// </summary>
    public class PacketProcessed : ZoomSysEx
    {
        private const byte defaultFunctionCode = 0x04;

        public PacketProcessed(byte deviceId) : base(deviceId, defaultFunctionCode) { }
    }
}
