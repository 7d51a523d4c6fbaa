/*
 * Wraps the Azure IoT Hub RegistryManager to list, add, update and delete device identities. It
 * also hooks the app domain's assembly resolution so that a few dependency DLLs load from a folder
 * beside this assembly. The constructor subscribes OnAssemblyResolve, and Dispose unsubscribes it
 * and releases the registry manager. ConnectionStringService must be called first: it creates the
 * RegistryManager that every registry call uses, and it records the hub host name that
 * CreateDeviceConnectionString writes into each device connection string. Add, update and delete
 * leave their outcome in the Value* properties, GetDeviceListSync fills the DevicesList table, and
 * log messages with any caught exception go out through OnWriteLine.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Azure.Devices;
using System.IO;
using System.Reflection;

namespace AzureIoTService
{
    /// <summary>
    /// Implements IDisposable so callers can release both the RegistryManager and the process-wide
    /// AssemblyResolve subscription that the constructor adds.
    /// </summary>
    public class CAzureIoTHubDeviceRegistCtrl:IDisposable
    {

        //------------<< パブリック定数 >> -------------
        /// <summary>
        /// 数値範囲外のアクセスまたは構成する要素の数が異なることが原因で、操作を行うために、
        /// 配列が正しい構造ではない場合にスローされる例外。
        /// </summary>
        const string E_ARGUMENTEXCEPTION = "Represents one or more errors that occur during application execution.";

        /// <summary>
        /// Message given to the ArgumentNullException that AddDeviceIdSync and DeleteDeviceSync
        /// throw in place of a caught ArgumentNullException; the caught exception's own message is
        /// not kept.
        /// </summary>
        const string E_ARGUMENTNULLEXCEPTION = "The exception that is thrown when a null reference is passed to a method that does not accept it as a valid argument. ";

        #region << パブリック定数-アセンブリ文字列 >>
        /// <summary>
        /// 使用アセンブリ文字列
        /// </summary>
        public const string ASSEMBLY_NAME_JSON =
            "Newtonsoft.Json, Version=6.0.0.0, Culture=neutral, PublicKeyToken=30ad4fe6b2a6aeed";

        /// <summary>
        /// 使用ファイル文字列
        /// </summary>
        public const string ASSEMBLY_DLLNAME_JSON =
        "Newtonsoft.Json.dll";

        /// <summary>
        /// 使用アセンブリ文字列
        /// </summary>
        public const string ASSEMBLY_NAME_INTEROP =
            "System.Runtime.InteropServices.RuntimeInformation, Version=4.0.1.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a";
        
        /// <summary>
        /// 使用ファイル文字列
        /// </summary>
        public const string ASSEMBLY_DLLNAME_INTEROP =
            "System.Runtime.InteropServices.RuntimeInformation.dll";

        /// <summary>
        /// 使用アセンブリ文字列
        /// </summary>
        public const string ASSEMBLY_NAME_INTEROP_NEW =
            "System.Runtime.InteropServices.RuntimeInformation, Version=0.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a";

        /// <summary>
        /// 使用アセンブリ文字列
        /// </summary>
        public const string ASSEMBLY_NAME_AMQP =
        "Microsoft.Azure.Amqp, Version=2.0.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35";

        /// <summary>
        /// 使用ファイル文字列
        /// </summary>
        public const string ASSEMBLY_DLLNAME_AMQP =
        "Microsoft.Azure.Amqp.dll";

        /// <summary>
        /// 使用アセンブリ文字列
        /// </summary>
        public const string ASSEMBLY_NAME_SHR =
"Microsoft.Azure.Devices.Shared, Version=1.0.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35";

        /// <summary>
        /// 使用ファイル文字列
        /// </summary>
        public const string ASSEMBLY_DLLNAME_SHR =
        "Microsoft.Azure.Devices.Shared.dll";


        /// <summary>
        /// Joined to the executing assembly's directory by plain string concatenation, not
        /// Path.Combine, so it carries its own leading backslash; a directory D becomes
        /// D\Dependencies.
        /// </summary>
        public const string ASSEMBLY_DLL_FOLDER = "\\Dependencies";

        #endregion


        /// <summary>
        /// Handler signature for log output; ex is left null for progress messages and carries the
        /// caught exception when an operation fails.
        /// </summary>
        public delegate void LogWriteLineHandler(string strLogMessage, Exception ex = null);

        /// <summary>
        /// イベント・ハンドラ
        /// </summary>
        public event LogWriteLineHandler OnWriteLine;

        //------------<< プライベート変数 >> -------------
        private RegistryManager _RegistryManager;
        /// <summary>
        /// The hub connection string last passed to ConnectionStringService.
        /// </summary>
        private string _strConnStr;
        /// <summary>
        /// Device table built by GetDeviceListSync, with one row per device and DEVARY_ITEM_MAX
        /// columns indexed by the CDefineService.DEVARY_ITEM_* constants; it is null before the
        /// first listing and after a listing that returns no devices.
        /// </summary>
        string[,] _aryDevices;


        //------------<< パブリック変数 >> -------------
        // プロトコルを指定する。
        // "1" Protocol.MQTT
        // "2" Protocol.HTTP
        // "3" Protocol.AMQP
        public string ValueProtocolStr { get; set; } = CDefineService.PROTOCOL_HTTP;



        /// <summary>
        /// コンストラクタ
        /// </summary>
        public CAzureIoTHubDeviceRegistCtrl()
        {
            // Starts every result property as an empty string, so readers get "" rather than null
            // before any operation has run.
            ValueX509         = false;
            ValueDeviceID     = "";
            ValueConnectStr   = "";
            ValuePrimaryKey   = "";
            ValueSecondaryKey = "";

            // AssemblyResolve is process-wide and each instance adds its own handler; only Dispose
            // removes it, so every instance must be disposed to detach.
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(OnAssemblyResolve);
        }
        /// <summary>
        /// AssemblyResolveイベントのイベント・ハンドラ
        /// </summary>
        Assembly OnAssemblyResolve(Object source, ResolveEventArgs e)
        {
            // The runtime raises this when it cannot bind an assembly, and e.Name is the full
            // display name; only exact matches with the five names above are handled, so a
            // different version or token string falls through to null.
            try
            {
                // Default search location: the Dependencies subfolder next to this assembly's
                // file.
                string strDllFilePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + ASSEMBLY_DLL_FOLDER;
                string strFileName = "";
                if (e.Name == ASSEMBLY_NAME_AMQP)
                {
                    strFileName = ASSEMBLY_DLLNAME_AMQP;
                }
                else if (e.Name == ASSEMBLY_NAME_SHR)
                {
                    strFileName = ASSEMBLY_DLLNAME_SHR;
                }
                else if (e.Name == ASSEMBLY_NAME_JSON)
                {
                    strFileName = ASSEMBLY_DLLNAME_JSON;
                }
                else if (e.Name == ASSEMBLY_NAME_INTEROP)
                {
                    strFileName = ASSEMBLY_DLLNAME_INTEROP;
                }
                else if (e.Name == ASSEMBLY_NAME_INTEROP_NEW)
                {
                    strDllFilePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                    strFileName = ASSEMBLY_DLLNAME_INTEROP;
                }
                else
                {
                    // Returning null lets other handlers or the runtime's normal bind failure take
                    // over.
                    return null;
                }
                // LoadFrom throws if the file is missing or cannot be loaded; the catch below logs
                // that and rethrows.
                Assembly asm = Assembly.LoadFrom(System.IO.Path.Combine(strDllFilePath, strFileName));
                string strMessage = string.Format("CAzureIoTHubDeviceRegistCtrl:OnAssemblyResolve: DLL Load");
                OnWriteLine(strMessage);
                return asm;
            }
            catch (Exception ex)
            {
                string strMessage = ("CAzureIoTHubDeviceClientCtrl:OnAssemblyResolve:Error");
                OnWriteLine(strMessage);
                throw ex;
            }
        }

        #region <<Public メソッド>>
        /// <summary>
        /// レジストリマネージャーの生成処理
        /// </summary>
        /// <param name="strConnStr"></param>
        public void ConnectionStringService(string strConnStr)
        {
            try
            {
                // Must run before any other registry method, because all of them use the manager
                // created here.
                OnWriteLine?.Invoke("CAzureIoTHubDeviceRegistCtrl:ConnectionStringService");
                _strConnStr = strConnStr;
                // Calling this again replaces the field with a manager for the new connection
                // string.
                _RegistryManager = RegistryManager.CreateFromConnectionString(strConnStr);
                // Parses the host name that later device connection strings need.
                PropertySetSpritConnectString(strConnStr);
            }
            catch (Exception ex)
            {
                OnWriteLine?.Invoke("ConnectionStringService", ex);
                throw ex;
            }
        }
        /// <summary>
        /// 接続文字列（プライマリ）の分割Property
        /// </summary>
        /// <param name="strConnStr"></param>
        void PropertySetSpritConnectString(string strConnStr)
        {
            // Resets the result properties first, and then only HostName is read from the string.
            ValueConnectStr = strConnStr;
            ValueProtocolStr = CDefineService.PROTOCOL_HTTP;
            ValuePrimaryKey = "";
            ValueSecondaryKey = "";
            ValueDeviceID = "";
            // Splits into key=value pairs; for example,
            // "HostName=hub1;SharedAccessKeyName=n;SharedAccessKey=k" yields ValueHostName "hub1".
            string[] strWk = strConnStr.Split(";".ToCharArray());
            for (int i = 0; i < strWk.Length; i++)
            {
                string[] strWk2 = strWk[i].Split("=".ToCharArray());
                // Skips segments with no '=', such as an empty segment after a trailing ';'.
                if (strWk2.Length < 2)
                {
                    continue;
                }
                // The key is compared case-sensitively against "HostName".
                if (strWk2[0] == CDefineService.CONNSTRNAME_HOSTNAME)
                {
                    // Takes everything after the first '=' from the original segment, so a value
                    // that itself contains '=' is kept whole, whereas strWk2[1] would cut it.
                    ValueHostName = strWk[i].Substring(strWk[i].IndexOf('=') + 1);
                    // Stops at the first HostName; if there is none, ValueHostName keeps whatever
                    // value it had before.
                    return;
                }
            }
        }
        /// <summary>
        /// Deviceへの接続確認処理
        /// </summary>
        /// <exception cref="ArgumentNullException">Deviceへの接続失敗</exception>
        public async Task CheckDeviceRegistSync()
        {
            try
            {
                // Asks for at most one device only to prove that the manager can reach the hub; a
                // null result is treated as a failure.
                var v = await _RegistryManager.GetDevicesAsync(1);

                if (v == null)
                {
                    throw new ArgumentNullException();
                }
            }
            catch (ArgumentException ex)
            {
                // Any ArgumentException, including the ArgumentNullException thrown above, is
                // logged and replaced by an ArgumentNullException carrying E_ARGUMENTEXCEPTION;
                // other exceptions are logged and rethrown.
                OnWriteLine?.Invoke("CheckDeviceRegistSync", ex);
                throw new ArgumentNullException(null, E_ARGUMENTEXCEPTION);
            }
            catch(Exception ex)
            {
                OnWriteLine?.Invoke("CheckDeviceRegistSync", ex);
                throw ex;
            }
        }

        /// <summary>
        /// 既存のDevice一覧を取得する処理
        /// </summary>
        public async Task GetDeviceListSync()
        {
            try
            {
                // MAX_DEVICES asks for every device in one call.
                var devices = await _RegistryManager.GetDevicesAsync(CDefineService.MAX_DEVICES);
                if (devices == null)
                {
                    _aryDevices = null;
                }
                // An empty registry leaves DevicesList null rather than a zero-row array.
                if (devices.Count() == 0)
                {
                    _aryDevices = null;
                    return;
                }
                // The row count taken here sizes the first dimension of the array, and iCount
                // walks the rows from 0 up to it.
                int iLoop = devices.Count();
                int iCount = 0;
                _aryDevices = new string[iLoop, CDefineService.DEVARY_ITEM_MAX];
                foreach (var device in devices)
                {
                    _aryDevices[iCount, CDefineService.DEVARY_ITEM_ID] = device.Id;
                    // The ?. operators leave the key columns null for devices with no symmetric
                    // key and the thumbprint columns null for devices with no X.509 thumbprint.
                    _aryDevices[iCount, CDefineService.DEVARY_ITEM_PRIMKEY] = device.Authentication.SymmetricKey?.PrimaryKey;
                    _aryDevices[iCount, CDefineService.DEVARY_ITEM_SECNKEY] = device.Authentication.SymmetricKey?.SecondaryKey;
                    _aryDevices[iCount, CDefineService.DEVARY_ITEM_PRIMKEY_509] = device.Authentication.X509Thumbprint?.PrimaryThumbprint;
                    _aryDevices[iCount, CDefineService.DEVARY_ITEM_SECNKEY_509] = device.Authentication.X509Thumbprint?.SecondaryThumbprint;
                    // Uses the ValueHostName from the last ConnectionStringService call.
                    _aryDevices[iCount, CDefineService.DEVARY_ITEM_STRING] =  CreateDeviceConnectionString(device);
                    _aryDevices[iCount, CDefineService.DEVARY_ITEM_CNCTSTATE] = device.ConnectionState.ToString();
                    // Times the hub never set become empty strings; see CreateDeviceTimeValue.
                    _aryDevices[iCount, CDefineService.DEVARY_ITEM_ACTTIME] = CreateDeviceTimeValue(device.LastActivityTime);
                    _aryDevices[iCount, CDefineService.DEVARY_ITEM_LASTCNCTTIME] = CreateDeviceTimeValue(device.ConnectionStateUpdatedTime);
                    _aryDevices[iCount, CDefineService.DEVARY_ITEM_LASTUPTIME] = CreateDeviceTimeValue(device.StatusUpdatedTime);
                    _aryDevices[iCount, CDefineService.DEVARY_ITEM_MSGCOUNT] = device.CloudToDeviceMessageCount.ToString();
                    _aryDevices[iCount, CDefineService.DEVARY_ITEM_STATUS] = device.Status.ToString();
                    _aryDevices[iCount, CDefineService.DEVARY_ITEM_REASON] = device.StatusReason;
                    iCount += 1;
                }
            }
            catch (Exception ex)
            {
                OnWriteLine?.Invoke("GetDeviceListSync", ex);
                throw ex;
            }
        }


        /// <summary>
        /// 日時を文字列に変換する処理（未設定の場合は空文字）
        /// </summary>
        /// <param name="src"></param>
        private string CreateDeviceTimeValue(DateTime src)
        {
            // Ticks 0 is default(DateTime), which is what an unset time holds.
            if (src.Ticks == 0)
            {
                return "";
            }
            // Convert.ToString formats the time in the current culture, so the text differs
            // between machines.
            return System.Convert.ToString(src);
        }

        /// <summary>
        /// デバイスの接続文字列を作成する処理
        /// </summary>
        private string CreateDeviceConnectionString(Device device)
        {
            // Builds "HostName=<host>;DeviceId=<id>" followed by either
            // ";SharedAccessKey=<primary>" or ";X509=true"; for example, host hub1, id dev1 and
            // key k give "HostName=hub1;DeviceId=dev1;SharedAccessKey=k".
            StringBuilder sbConnStr = new StringBuilder();
            sbConnStr.Append($"{CDefineService.CONNSTRNAME_HOSTNAME}={ValueHostName};");
            sbConnStr.Append($"{CDefineService.CONNSTRNAME_DEVICEID}={device.Id}");
            if (device.Authentication != null)
            {
                if (device.Authentication.SymmetricKey != null && device.Authentication.SymmetricKey.PrimaryKey != null)
                {
                    sbConnStr.Append($";{CDefineService.CONNSTRNAME_SHAREDACCESSKEY}={device.Authentication.SymmetricKey.PrimaryKey}");
                }
                else
                {
                    // A device that has authentication but no primary symmetric key is marked
                    // X509=true; if Authentication is null, neither suffix is added.
                    sbConnStr.Append(";X509=true");
                }
            }
            return sbConnStr.ToString();
        }

        /// <summary>
        /// デバイス登録のAddDevice呼出スレッド化対応の天ぷら処理
        /// </summary>
        /// <param name="aryRegistData"></param>
        public void AddDeviceId(List<string> aryRegistData)
        {
            // Blocks the caller until registration finishes; Wait wraps any failure in an
            // AggregateException.
            AddDeviceIdSync(aryRegistData).Wait();
        }
        /// <summary>
        /// デバイス登録処理
        /// </summary>
        /// <param name="aryRegistData"></param>
        /// <exception cref="ArgumentNullException">ローカルのレジストマネージャーがNULL</exception>
        public async Task AddDeviceIdSync(List<string> aryRegistData)
        {
            try
            {
                // A missing manager means ConnectionStringService was never called; the catch
                // below turns this into an ArgumentNullException carrying E_ARGUMENTNULLEXCEPTION.
                if (_RegistryManager == null)
                {
                    throw new ArgumentNullException();
                }
                if (aryRegistData == null)
                {
                    // A null list is treated as a single empty item, so the ID and both keys are
                    // all generated below.
                    aryRegistData = new List<string>() { "" };
                }
                // Items are read by position (CDefineService.LIST_EXECUTE_*): device ID, primary key,
                // secondary key. Missing items count as empty.
                string sDevice = (aryRegistData.Count > CDefineService.LIST_EXECUTE_ID) ? aryRegistData[CDefineService.LIST_EXECUTE_ID] : "";
                // Only a list at least as long as the item's position supplies that item; for
                // example, a one-item list gives blank keys.
                string sPrimary = (aryRegistData.Count > CDefineService.LIST_EXECUTE_PRIM) ? aryRegistData[CDefineService.LIST_EXECUTE_PRIM] : "";
                string sSecondary = (aryRegistData.Count > CDefineService.LIST_EXECUTE_SCND) ? aryRegistData[CDefineService.LIST_EXECUTE_SCND] : "";

                // デバイスIDが空の場合は自動生成
                if (string.IsNullOrEmpty(sDevice))
                {
                    // Format "N" gives 32 hex digits with no dashes, so generated IDs are
                    // "DeviceID" followed by 32 characters.
                    sDevice = "DeviceID" + System.Guid.NewGuid().ToString("N");
                }

                // 登録先を生成
                var dDevice = new Device(sDevice);
                // Symmetric-key authentication is always used for registration, even for devices
                // listed with an X.509 thumbprint.
                dDevice.Authentication = new AuthenticationMechanism();

                // プライマリKeyかセカンドリKeyが空の場合はキー作成処理
                sPrimary = (string.IsNullOrEmpty(sPrimary)) ? Microsoft.Azure.Devices.Common.CryptoKeyGenerator.GenerateKey(32) : sPrimary;
                // Each blank key is replaced by a random key generated from 32 bytes; supplied
                // keys are sent unchanged.
                sSecondary = (string.IsNullOrEmpty(sSecondary)) ? Microsoft.Azure.Devices.Common.CryptoKeyGenerator.GenerateKey(32) : sSecondary;
                // プライマリKeyかセカンドリKeyをSET
                dDevice.Authentication.SymmetricKey.PrimaryKey = sPrimary;
                dDevice.Authentication.SymmetricKey.SecondaryKey = sSecondary;
                // 新規登録処理実行
                await _RegistryManager.AddDeviceAsync(dDevice);

                // Results are stored only after AddDeviceAsync succeeds, so a failed call leaves
                // the previous values in place.
                ValueDeviceID = sDevice;
                ValuePrimaryKey = sPrimary;
                ValueSecondaryKey = sSecondary;
                // Its SharedAccessKey is the primary key just assigned.
                ValueConnectStr = CreateDeviceConnectionString(dDevice);
            }
            catch (ArgumentNullException anEx)
            {
                OnWriteLine?.Invoke("AddDeviceID", anEx);
                // Every caught ArgumentNullException, whether from the check above or from the
                // SDK, is logged and replaced by one carrying E_ARGUMENTNULLEXCEPTION.
                throw new ArgumentNullException(null, E_ARGUMENTNULLEXCEPTION);
            }
            catch (Exception ex)
            {
                OnWriteLine?.Invoke("AddDeviceID", ex);
                throw ex;
            }
        }

        /// <summary>
        /// デバイス削除処理
        /// </summary>
        /// <param name="sDevice"></param>
        /// <exception cref="ArgumentNullException">ローカルのレジストマネージャーがNULL</exception>
        public async Task DeleteDeviceSync(string sDevice)
        {
            try
            {
                if (_RegistryManager == null)
                {
                    throw new ArgumentNullException();
                }
                // Removes the device by ID; a failure from the hub reaches the general catch and
                // is rethrown.
                await _RegistryManager.RemoveDeviceAsync(sDevice);
                // After deletion, ValueDeviceID keeps the removed ID while the keys and connection
                // string are cleared.
                ValueDeviceID = sDevice;
                ValuePrimaryKey = "";
                ValueSecondaryKey = "";
                ValueConnectStr = "";
            }
            catch(ArgumentNullException anEx)
            {
                OnWriteLine?.Invoke("DeleteDevice", anEx);
                throw new ArgumentNullException(null, E_ARGUMENTNULLEXCEPTION);
            }
            catch (Exception ex)
            {
                OnWriteLine?.Invoke("DeleteDevice", ex);
                throw ex;
            }
        }
        /// <summary>
        /// デバイス更新のUpDateDevice呼出スレッド化対応の天ぷら処理
        /// </summary>
        /// <param name="aryRegistData"></param>
        public void UpDateDevice(List<string> aryRegistData)
        {
            // Blocks the caller like AddDeviceId, with failures wrapped in an AggregateException.
            UpDateDeviceSync(aryRegistData).Wait();
        }
        /// <summary>
        /// デバイス更新処理
        /// </summary>
        /// <param name="aryRegistData"></param>
        /// <exception cref="ArgumentException">ローカルのレジストマネージャーがNULL</exception>
        public async Task UpDateDeviceSync(List<string> aryRegistData)
        {
            try
            {
                string sDevice = "";
                string sPrimary = "";
                string sSecondary = "";
                if (_RegistryManager == null)
                {
                    throw new ArgumentNullException();
                }
                if(aryRegistData == null)
                {
                    // Unlike AddDeviceIdSync, a null list is rejected here rather than treated as
                    // empty.
                    throw new ArgumentException();
                }
                sPrimary = (aryRegistData.Count > CDefineService.LIST_EXECUTE_PRIM) ? aryRegistData[CDefineService.LIST_EXECUTE_PRIM] : "";
                sSecondary = (aryRegistData.Count > CDefineService.LIST_EXECUTE_SCND) ? aryRegistData[CDefineService.LIST_EXECUTE_SCND] : "";
                // The ID is required and read without a length check, so an empty list throws
                // ArgumentOutOfRangeException; the ArgumentException catch turns that into a plain
                // ArgumentException.
                sDevice = aryRegistData[CDefineService.LIST_EXECUTE_ID];
                var dDevice = new Device(sDevice);
                dDevice.Authentication = new AuthenticationMechanism();
                // プライマリKeyかセカンドリKeyが空の場合はキー作成処理
                sPrimary = (string.IsNullOrEmpty(sPrimary)) ? Microsoft.Azure.Devices.Common.CryptoKeyGenerator.GenerateKey(32) : sPrimary;
                // Blank keys are regenerated, so an update that supplies only an ID rotates both
                // keys.
                sSecondary = (string.IsNullOrEmpty(sSecondary)) ? Microsoft.Azure.Devices.Common.CryptoKeyGenerator.GenerateKey(32) : sSecondary;
                // プライマリKeyかセカンドリKeyをSET
                dDevice.Authentication.SymmetricKey.PrimaryKey = sPrimary;
                dDevice.Authentication.SymmetricKey.SecondaryKey = sSecondary;
                // Passing true forces the update without an ETag check, replacing the hub's device
                // entry with this freshly built object.
                await _RegistryManager.UpdateDeviceAsync(dDevice,true);

                ValueDeviceID = sDevice;
                ValuePrimaryKey = sPrimary;
                ValueSecondaryKey = sSecondary;
                ValueConnectStr = CreateDeviceConnectionString(dDevice);
            }
            catch (ArgumentException aEx)
            {
                OnWriteLine?.Invoke("UpDateDevice", aEx);
                // ArgumentNullException from the missing-manager check lands here too, because it
                // derives from ArgumentException; it is rethrown as a plain ArgumentException with
                // the same message.
                throw new ArgumentException(aEx.Message);
            }
            catch (Exception ex)
            {
                OnWriteLine?.Invoke("UpDateDevice", ex);
                throw ex;
            }
        }
        #endregion

        #region <<Public プロパティ>>
        /// <summary>
        /// デバイス登録した内容を返す。
        /// </summary>
        public string ValueDeviceID { get; set; }
        /// <summary>
        /// Connection string of the last added or updated device, or empty after a delete.
        /// </summary>
        public string ValueConnectStr { get; set; }
        /// <summary>
        /// Private and set only by the constructor.
        /// </summary>
        bool ValueX509 { get; set; }
        public string ValuePrimaryKey { get; set; }
        public string ValueSecondaryKey { get; set; }
        /// <summary>
        /// Set by ConnectionStringService and used in every device connection string built
        /// afterwards.
        /// </summary>
        public string ValueHostName { get; set; }

        /// <summary>
        /// Returns the array itself, not a copy; the next GetDeviceListSync replaces it with a new
        /// array or null.
        /// </summary>
        public string[,] DevicesList { get { return _aryDevices; } }

        #endregion

        #region <<Public メソッド>>

        /// <summary>
        /// Waits synchronously for the manager's CloseAsync to finish; the field is not cleared
        /// here, and Dispose releases it.
        /// </summary>
        public void CloseAsync()
        {
            try
            {
                if (_RegistryManager != null)
                {
                    _RegistryManager.CloseAsync().Wait();
                }
            }
            catch(Exception ex)
            {
                OnWriteLine?.Invoke("CloseAsync",ex);
                throw ex;
            }
        }

        public void Dispose()
        {
            try
            {
                if (_RegistryManager != null)
                {
                    _RegistryManager.Dispose();
                    _RegistryManager = null;
                }
                // Drops every log subscriber so the disposed instance raises nothing further.
                OnWriteLine = null;
                // A new delegate removes the one added in the constructor because delegates
                // compare equal when their target and method match.
                AppDomain.CurrentDomain.AssemblyResolve -= new ResolveEventHandler(OnAssemblyResolve);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        #endregion
    }
}
