/*
 * Shared constants for the device registry wrapper: protocol codes, connection-string key names,
 * positions of the items in the registration list, column indices of the device table and the
 * device listing limit.
 */
namespace AzureIoTService
{
    /// <summary>
    /// Internal to the assembly, and it holds constants only.
    /// </summary>
    class CDefineService
    {

        /// <summary>
        /// プロトコルを指定する。
        /// </summary>
        /// <description>
        /// "1" Protocol.MQTT
        /// "2" Protocol.HTTP
        /// "3" Protocol.AMQP
        /// </description>
        #region << プロトコルを指定する。 >>
        /// <summary>
        /// MQTT
        /// </summary>
        public const string PROTOCOL_MQTT = "1";
        /// <summary>
        /// HTTP
        /// </summary>
        public const string PROTOCOL_HTTP = "2";
        /// <summary>
        /// AMQP
        /// </summary>
        public const string PROTOCOL_AMQP = "3";
        #endregion

        #region << 接続文字列の分割文字列 >><description>
        /// <summary>
        /// [HostName=...;DeviceId=...;SharedAccessKey=...]から[
        /// "HostName" ,"DeviceId" ,"SharedAccessKey"]等を検索する場合に指定する。
        /// </summary>
        public const string CONNSTRNAME_HOSTNAME = "HostName";
        /// <summary>
        /// CreateDeviceConnectionString writes DeviceId and SharedAccessKey, while HostName is read
        /// from the hub connection string.
        /// </summary>
        public const string CONNSTRNAME_DEVICEID = "DeviceId";
        public const string CONNSTRNAME_SHAREDACCESSKEYNAME = "SharedAccessKeyName";
        public const string CONNSTRNAME_SHAREDACCESSKEY = "SharedAccessKey";
        #endregion


        #region << パブリック定数-リスト配列添え字値 >>
        /// <summary>
        /// リスト配列　aryRegistData[]
        /// </summary>
        public const int LIST_EXECUTE_ID = 0;
        /// <summary>
        /// リスト配列　aryRegistData[]
        /// </summary>
        public const int LIST_EXECUTE_PRIM = 1;
        /// <summary>
        /// リスト配列　aryRegistData[]
        /// </summary>
        public const int LIST_EXECUTE_SCND = 2;

        /// <summary>
        /// Column indices within each DevicesList row, each of which must stay below
        /// DEVARY_ITEM_MAX.
        /// </summary>
        public const int DEVARY_ITEM_ID = 0;
        public const int DEVARY_ITEM_PRIMKEY = 1;
        public const int DEVARY_ITEM_SECNKEY = 2;
        public const int DEVARY_ITEM_PRIMKEY_509 = 3;
        public const int DEVARY_ITEM_SECNKEY_509 = 4;

        /// <summary>
        /// Column holding the device connection string built by CreateDeviceConnectionString.
        /// </summary>
        public const int DEVARY_ITEM_STRING = 5;
        public const int DEVARY_ITEM_CNCTSTATE = 6;
        public const int DEVARY_ITEM_ACTTIME = 7;
        public const int DEVARY_ITEM_LASTCNCTTIME = 8;
        public const int DEVARY_ITEM_LASTUPTIME = 9;
        public const int DEVARY_ITEM_MSGCOUNT = 10;
        public const int DEVARY_ITEM_STATUS = 11;
        public const int DEVARY_ITEM_REASON = 12;
        /// <summary>
        /// Column count used to size the second dimension of the table, one more than the highest
        /// index (12), so adding a column means raising it.
        /// </summary>
        public const int DEVARY_ITEM_MAX = 13;

        #endregion

        /// <summary>
        /// 検索上限値
        /// </summary>
        public const int MAX_DEVICES = int.MaxValue;

    }
}
