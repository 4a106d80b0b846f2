/*
 * Builds the patch information request, function code 0x44, with an empty body: F0 52 00 deviceId
 * 44 F7.
 */
namespace SYDALIX.Core.Message.Zoom
{
    public class AdvancedPatchDataInformationRequest : ZoomSysEx
    {
        const byte defaultFunctionCode = 0x44;
        public AdvancedPatchDataInformationRequest(byte deviceId)
            : base(deviceId, defaultFunctionCode) { }
    }
}
