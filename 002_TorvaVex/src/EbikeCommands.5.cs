/*
 * Wraps the synchronous TransmitAndCheckAck and TransmitAndGetData calls of EbikeCommands in
 * awaitable methods, each tied to one e-bike operation: Bafang version and mode queries, PL debug
 * mode entry and exit, and battery binding and status. Each operation fixes its own
 * Manufacturer_EbikeFC and Manufacturer_EbikeFCC pair. Calls that carry a payload go through
 * TransmitAndCheckAck with id 0 and either a fixed or a caller-supplied byte array. Calls with no
 * payload go through TransmitAndGetData. Every call runs on a thread-pool thread through Task.Run
 * so the caller's thread is not blocked during the exchange, and the byte array from the
 * synchronous method is returned as is.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace TorvaVex
{
    public partial class EbikeCommands
    {
        /// <summary>
        /// One static NLog logger named "EbikeCommands" is shared by every EbikeCommands instance,
        /// and being internal it can also be written to by other types in the same assembly.
        /// </summary>
        internal static NLog.Logger EbikeCommands_Logger = NLog.LogManager.GetLogger("EbikeCommands");

        /// <summary>
        /// Only TransmitAndCheckAck receives cancelToken; Task.Run is given none, so cancellation
        /// is observed only inside that synchronous call. Any exception it throws is rethrown at
        /// the await.
        /// </summary>
        public async Task<byte[]> TransmitAndCheckAckAsync(Manufacturer_EbikeFC FC, Manufacturer_EbikeFCC FCC, byte id, byte[] data, ProgressHandler progress, CancellationToken cancelToken)
        {
            return await Task.Run(() => TransmitAndCheckAck(FC, FCC, id, data, progress, cancelToken));
        }

        /// <summary>
        /// Same offloading as TransmitAndCheckAckAsync, but for exchanges defined only by FC and
        /// FCC, with no id or payload.
        /// </summary>
        public async Task<byte[]> TransmitAndGetDataAsync(Manufacturer_EbikeFC FC, Manufacturer_EbikeFCC FCC, ProgressHandler progress, CancellationToken cancelToken)
        {
            return await Task.Run(() => TransmitAndGetData(FC, FCC, progress, cancelToken));
        }

        #region 1eBike服务端指令

        /// <summary>
        /// 发送Bafang固件版本号查询
        /// </summary>
        /// <param name="progress"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public async Task<byte[]> ReadBafangFVAsync(ProgressHandler progress, CancellationToken token)
        {
            Manufacturer_EbikeFC FC = Manufacturer_EbikeFC.PSP_MANAGE_COMPONENT_0x50;
            Manufacturer_EbikeFCC FCC = Manufacturer_EbikeFCC.Type_0x0B;
            byte id = 0;
            // An empty payload is what separates this version query from the mode setting below,
            // which uses the same FC and FCC with caller data.
            byte[] data = new byte[0];

            return await Task.Run(() => TransmitAndCheckAck(FC, FCC, id, data, progress, token));
        }

        /// <summary>
        /// 发送Bafang仪表模式信息查询
        /// </summary>
        /// <param name="progress"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public async Task<byte[]> ReadBafangModeAsync(ProgressHandler progress, CancellationToken token)
        {
            Manufacturer_EbikeFC FC = Manufacturer_EbikeFC.PSP_MANAGE_COMPONENT_0x50;
            Manufacturer_EbikeFCC FCC = Manufacturer_EbikeFCC.Type_0x0F;

            // Takes the TransmitAndGetData path rather than the ack path, so this FCC 0x0F query
            // sends no id or payload and returns whatever TransmitAndGetData yields.
            return await Task.Run(() => TransmitAndGetData(FC, FCC, progress, token));

        }

        /// <summary>
        /// 发送Bafang产品模式设置
        /// </summary>
        /// <param name="data"></param>
        /// <param name="progress"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public async Task<byte[]> SetBafangModeAsync(byte[] data, ProgressHandler progress, CancellationToken token)
        {
            Manufacturer_EbikeFC FC = Manufacturer_EbikeFC.PSP_MANAGE_COMPONENT_0x50;
            Manufacturer_EbikeFCC FCC = Manufacturer_EbikeFCC.Type_0x0B;
            byte id = 0;

            // data is forwarded untouched with no null or length check here, so whatever
            // validation exists lies in TransmitAndCheckAck.
            return await Task.Run(() => TransmitAndCheckAck(FC, FCC, id, data, progress, token));
        }

        /// <summary>
        /// 发送Bafang模式设置
        /// </summary>
        /// <param name="data"></param>
        /// <param name="progress"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public async Task<byte[]> SendBafangModeAsync(byte[] data, ProgressHandler progress, CancellationToken token)
        {
            Manufacturer_EbikeFC FC = Manufacturer_EbikeFC.PSP_MANAGE_COMPONENT_0x50;
            Manufacturer_EbikeFCC FCC = Manufacturer_EbikeFCC.Type_0x0B;
            byte id = 0;

            // Sends the same FC, FCC and id as SetBafangModeAsync, but through
            // TransmitAndCheckAckAsync, which does its own Task.Run, so the thread used and the
            // result are the same.
            return await TransmitAndCheckAckAsync(FC, FCC, id, data, progress, token);
        }

        //TorleRio_PSP_DEBUGGING_0x40                             //产品调试

        //进入PL模式
        public async Task<byte[]> DebugBafangEnterPLModeAsync(ProgressHandler progress, CancellationToken token)
        {
            Manufacturer_EbikeFC FC = Manufacturer_EbikeFC.PSP_DEBUGGING_0x40;
            Manufacturer_EbikeFCC FCC = Manufacturer_EbikeFCC.Type_0x21;
            // Entry into PL mode is a payload-free FCC 0x21 exchange through TransmitAndGetData,
            // while the matching exit below uses FCC 0x22 with caller data and an ack check.
            return await Task.Run(() => TransmitAndGetData(FC, FCC, progress, token));
        }

        //退出PL模式
        public async Task<byte[]> DebugBafangExitPLModeAsync(byte[] data, ProgressHandler progress, CancellationToken token)
        {
            Manufacturer_EbikeFC FC = Manufacturer_EbikeFC.PSP_DEBUGGING_0x40;
            Manufacturer_EbikeFCC FCC = Manufacturer_EbikeFCC.Type_0x22;
            byte id = 0;
            // data comes from the caller unchanged; this is the only FCC 0x22 call in this group.
            return await Task.Run(() => TransmitAndCheckAck(FC, FCC, id, data, progress, token));
        }

        /// <summary>
        /// 发送电池绑定命令
        /// </summary>
        /// <param name="progress"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public async Task<byte[]> BatteryBindAsync(ProgressHandler progress, CancellationToken token)
        {
            Manufacturer_EbikeFC FC = Manufacturer_EbikeFC.PSP_MANAGE_COMPONENT_0x50;
            Manufacturer_EbikeFCC FCC = Manufacturer_EbikeFCC.Type_0x01;
            byte id = 0;
            // BatteryBindAsync, BatteryUnBindAsync and BatteryBindResultAsync share FC 0x50 and
            // FCC 0x01, so only their payloads differ: a single byte 1 here, a single byte 2 in
            // the unbind call, caller bytes in the result call.
            byte[] data = new byte[1] { 1 };

            return await Task.Run(() => TransmitAndCheckAck(FC, FCC, id, data, progress, token));
        }

        /// <summary>
        /// 电池解绑
        /// </summary>
        /// <param name="progress"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public async Task<byte[]> BatteryUnBindAsync(ProgressHandler progress, CancellationToken token)
        {
            Manufacturer_EbikeFC FC = Manufacturer_EbikeFC.PSP_MANAGE_COMPONENT_0x50;
            Manufacturer_EbikeFCC FCC = Manufacturer_EbikeFCC.Type_0x01;
            byte id = 0;
            // Single-byte payload 2 on the same FC and FCC as the bind call above.
            byte[] data = new byte[1] { 2 };

            return await Task.Run(() => TransmitAndCheckAck(FC, FCC, id, data, progress, token));

        }

        /// <summary>
        /// 绑定结果
        /// </summary>
        /// <param name="data"></param>
        /// <param name="progress"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public async Task<byte[]> BatteryBindResultAsync(byte[] data, ProgressHandler progress, CancellationToken token)
        {
            Manufacturer_EbikeFC FC = Manufacturer_EbikeFC.PSP_MANAGE_COMPONENT_0x50;
            Manufacturer_EbikeFCC FCC = Manufacturer_EbikeFCC.Type_0x01;
            byte id = 0;

            // The caller's data goes out on the same FC 0x50 and FCC 0x01 pair as the fixed bind
            // and unbind payloads, so the caller decides which payload the device receives.
            return await Task.Run(() => TransmitAndCheckAck(FC, FCC, id, data, progress, token));

        }

        /// <summary>
        /// TorleRio     PSP_BATTERYBIND_0x51                                     //发送电池绑定命令
        /// </summary>
        /// <param name="data"></param>
        /// <param name="progress"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public async Task<byte[]> SendBatteryBindAsync(byte[] data, ProgressHandler progress, CancellationToken token)
        {
            // The battery commands from here on each have their own FC (0x51 to 0x54) and all keep
            // FCC 0x01, unlike the FC 0x50 battery calls above.
            Manufacturer_EbikeFC FC = Manufacturer_EbikeFC.PSP_BATTERYBIND_0x51;
            Manufacturer_EbikeFCC FCC = Manufacturer_EbikeFCC.Type_0x01;
            byte id = 0;

            return await TransmitAndCheckAckAsync(FC, FCC, id, data, progress, token);
        }

        /// <summary>
        /// TorleRio     PSP_BATTERYUNBIND_0x52                          //电池解绑
        /// </summary>
        /// <param name="data"></param>
        /// <param name="progress"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public async Task<byte[]> SendBatteryUnBindAsync(byte[] data, ProgressHandler progress, CancellationToken token)
        {
            Manufacturer_EbikeFC FC = Manufacturer_EbikeFC.PSP_BATTERYUNBIND_0x52;
            Manufacturer_EbikeFCC FCC = Manufacturer_EbikeFCC.Type_0x01;
            byte id = 0;

            // Caller data goes to FC 0x52 unchanged; no payload is built here.
            return await TransmitAndCheckAckAsync(FC, FCC, id, data, progress, token);
        }

        /// <summary>
        /// TorleRio     PSP_BATTERYSUNBIND_0x53
        /// </summary>
        /// <param name="progress"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public async Task<byte[]> SendBatterySUnBindAsync(ProgressHandler progress, CancellationToken token)
        {
            Manufacturer_EbikeFC FC = Manufacturer_EbikeFC.PSP_BATTERYSUNBIND_0x53;
            Manufacturer_EbikeFCC FCC = Manufacturer_EbikeFCC.Type_0x01;
            byte id = 0;
            // new byte[1] gives one zero-valued byte, so a one-byte payload is sent rather than an
            // empty one as in the Bafang version query.
            byte[] data = new byte[1];

            return await TransmitAndCheckAckAsync(FC, FCC, id, data, progress, token);
        }

        /// <summary>
        /// TorleRio     PSP_BATTERYBINDSTATUS_0x54                        //绑定状态查询
        /// </summary>
        /// <param name="progress"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public async Task<byte[]> BatterySearchBindStatusAsync(ProgressHandler progress, CancellationToken token)
        {
            Manufacturer_EbikeFC FC = Manufacturer_EbikeFC.PSP_BATTERYBINDSTATUS_0x54;
            Manufacturer_EbikeFCC FCC = Manufacturer_EbikeFCC.Type_0x01;
            byte id = 0;
            // Same one zero-byte payload as the FC 0x53 call, but sent to FC 0x54. The call is
            // made through Task.Run directly instead of TransmitAndCheckAckAsync, which has the
            // same effect.
            byte[] data = new byte[1];

            return await Task.Run(() => TransmitAndCheckAck(FC, FCC, id, data, progress, token));

        }

        #endregion

    }
}
