/*
 * Builds the Zoom message with function code 0x05 and an empty body: F0 52 00 deviceId 05 F7.
 */
namespace SYDALIX.Core.Message.Zoom
{
    public class AllPatchDataDump : ZoomSysEx
    {
        #region プロパティ
        private const byte defaultFunctionCode = 0x05;
        #endregion

        public AllPatchDataDump(byte deviceId)
            : base(deviceId, defaultFunctionCode) { }
    }

}
