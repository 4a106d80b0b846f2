/*
 * Builds the Universal Non-Real-Time Identity Request, which ToArray serializes as F0 7E channel
 * 06 01 F7 with an empty body.
 */
namespace SYDALIX.Core.Message.Universal
{
    class IdentifyRequest : SysExMessage
    {
        #region コンストラクタ
        /// <summary>
        /// IdentifyRequest クラスのインスタンスを初期化する
        /// </summary>
        /// <param name="channel">Midi チャンネル</param>
        public IdentifyRequest(byte channel = 0) : base(SysExMessage.HeaderUniversalNonRT, channel, SysExMessage.SubIdGeneralInformation, SysExMessage.SubIdIdentityRequest) { }

        #endregion

    }
}
