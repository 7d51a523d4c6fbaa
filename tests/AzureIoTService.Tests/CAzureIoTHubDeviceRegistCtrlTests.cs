/*
 * xUnit tests that drive one CAzureIoTHubDeviceRegistCtrl per test through connect, check, list,
 * add, update and delete. They check the Value properties it exposes, the exceptions it throws and
 * the lines it reports. Connect names the hub after the calling test through CallerMemberName, and
 * Subscribe gathers reported lines into _lstLog. Those lines are then searched for a method-name
 * prefix such as "ConnectionStringService: ".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Xunit;

namespace AzureIoTService.Tests
{
    /// <summary>
    /// Each job of CAzureIoTHubDeviceRegistCtrl as a caller runs it. Every test connects to a hub
    /// named after itself, so their registries never meet.
    /// </summary>
    public class CAzureIoTHubDeviceRegistCtrlTests
    {
        #region << Helpers >>
        /// <summary>
        /// Both keys are Base64 of 32 bytes, inside the 16 to 64 bytes a key must decode to. They
        /// differ from each other, so an update that swaps them is visible in the list.
        /// </summary>
        static readonly string KEY_A = Convert.ToBase64String(Enumerable.Repeat((byte)1, 32).ToArray());
        static readonly string KEY_B = Convert.ToBase64String(Enumerable.Repeat((byte)2, 32).ToArray());
        /// <summary>
        /// This is the default message of ArgumentNullException. The tests only require that the
        /// thrown message contains it.
        /// </summary>
        const string E_ARGUMENTNULLEXCEPTION = "The exception that is thrown when a null reference is passed to a method that does not accept it as a valid argument.";

        /// <summary>
        /// xUnit makes a new instance for each test, so each test starts with an empty log.
        /// </summary>
        readonly List<string> _lstLog = new List<string>();

        static string ConnStr(string strHost)
        {
            // For example, ConnStr("connect") gives HostName=connect.azure-devices.net with key
            // name iothubowner and KEY_A, which supplies all three parts a connection string
            // needs.
            return $"HostName={strHost}.azure-devices.net;SharedAccessKeyName=iothubowner;SharedAccessKey={KEY_A}";
        }

        /// <summary>
        /// Collects what the class reports through OnWriteLine.
        /// </summary>
        CAzureIoTHubDeviceRegistCtrl Subscribe(CAzureIoTHubDeviceRegistCtrl ctrl)
        {
            ctrl.OnWriteLine += (strMessage, ex) => _lstLog.Add(ex == null ? strMessage : strMessage + ": " + ex.Message);
            return ctrl;
        }

        /// <summary>
        /// Called from a test with no argument, strHost becomes that test's method name, which then
        /// becomes the hub's host name.
        /// </summary>
        CAzureIoTHubDeviceRegistCtrl Connect([CallerMemberName] string strHost = "")
        {
            CAzureIoTHubDeviceRegistCtrl ctrl = Subscribe(new CAzureIoTHubDeviceRegistCtrl());
            ctrl.ConnectionStringService(ConnStr(strHost));
            return ctrl;
        }
        #endregion

        [Fact]
        public void Connect_TakesValuesFromConnectionString_AndRefusesOneWithoutKey()
        {
            CAzureIoTHubDeviceRegistCtrl ctrl = Subscribe(new CAzureIoTHubDeviceRegistCtrl());
            ctrl.ValueProtocolStr = CDefineService.PROTOCOL_MQTT;
            ctrl.ConnectionStringService(ConnStr("connect"));
            Assert.Equal("connect.azure-devices.net", ctrl.ValueHostName);
            Assert.Equal(ConnStr("connect"), ctrl.ValueConnectStr);
            // Connecting sets the protocol to HTTP even though MQTT was set before it.
            Assert.Equal(CDefineService.PROTOCOL_HTTP, ctrl.ValueProtocolStr);

            // A string without SharedAccessKey is refused with ArgumentException, and the failure
            // is also reported through OnWriteLine.
            Assert.Throws<ArgumentException>(() => ctrl.ConnectionStringService("HostName=connect.azure-devices.net;SharedAccessKeyName=iothubowner"));
            Assert.Contains(_lstLog, s => s.StartsWith("ConnectionStringService: "));

            // This control has no subscriber, which shows that the refusal does not depend on
            // anyone listening.
            ctrl = new CAzureIoTHubDeviceRegistCtrl();
            ctrl.ConnectionStringService(ConnStr("connect"));
            Assert.Throws<ArgumentException>(() => ctrl.ConnectionStringService("HostName=connect.azure-devices.net"));
        }

        [Fact]
        public async Task Check_CompletesWhenConnected_AndThrowsBeforeConnect()
        {
            await Connect().CheckDeviceRegistSync();

            // Without ConnectionStringService the check fails, and only some exception is
            // required, not a particular type.
            await Assert.ThrowsAnyAsync<Exception>(() => Subscribe(new CAzureIoTHubDeviceRegistCtrl()).CheckDeviceRegistSync());
            Assert.Contains(_lstLog, s => s.StartsWith("CheckDeviceRegistSync: "));
        }

        [Fact]
        public async Task List_HoldsEachDeviceInOrderOfAdding_AndIsNullForEmptyHub()
        {
            CAzureIoTHubDeviceRegistCtrl ctrl = Connect();
            await ctrl.GetDeviceListSync();
            // An empty hub gives null rather than an array with no rows.
            Assert.Null(ctrl.DevicesList);

            await ctrl.AddDeviceIdSync(new List<string> { "dev1", KEY_A, KEY_B });
            // dev2 is given no keys, yet it still gets a row of its own.
            await ctrl.AddDeviceIdSync(new List<string> { "dev2" });
            await ctrl.GetDeviceListSync();
            string[,] aryList = ctrl.DevicesList;
            Assert.Equal(2, aryList.GetLength(0));
            Assert.Equal(CDefineService.DEVARY_ITEM_MAX, aryList.GetLength(1));
            Assert.Equal("dev1", aryList[0, CDefineService.DEVARY_ITEM_ID]);
            Assert.Equal(KEY_A, aryList[0, CDefineService.DEVARY_ITEM_PRIMKEY]);
            Assert.Equal(KEY_B, aryList[0, CDefineService.DEVARY_ITEM_SECNKEY]);
            // A device connection string is built from the hub's host, the device ID and the
            // primary key.
            Assert.Equal($"HostName={ctrl.ValueHostName};DeviceId=dev1;SharedAccessKey={KEY_A}", aryList[0, CDefineService.DEVARY_ITEM_STRING]);
            Assert.Equal("Disconnected", aryList[0, CDefineService.DEVARY_ITEM_CNCTSTATE]);
            // A device that has never connected lists its activity, connection and update time
            // columns as empty strings.
            Assert.Equal("", aryList[0, CDefineService.DEVARY_ITEM_ACTTIME]);
            Assert.Equal("", aryList[0, CDefineService.DEVARY_ITEM_LASTCNCTTIME]);
            Assert.Equal("", aryList[0, CDefineService.DEVARY_ITEM_LASTUPTIME]);
            Assert.Equal("Enabled", aryList[0, CDefineService.DEVARY_ITEM_STATUS]);
            Assert.Equal("dev2", aryList[1, CDefineService.DEVARY_ITEM_ID]);
        }

        [Fact]
        public void Add_ReturnsGivenOrGeneratedValues_AndKeepsThemWhenAddFails()
        {
            CAzureIoTHubDeviceRegistCtrl ctrl = Connect();
            ctrl.AddDeviceId(new List<string> { "dev1", KEY_A, KEY_B });
            Assert.Equal("dev1", ctrl.ValueDeviceID);
            Assert.Equal(KEY_A, ctrl.ValuePrimaryKey);
            Assert.Equal(KEY_B, ctrl.ValueSecondaryKey);
            Assert.Equal($"HostName={ctrl.ValueHostName};DeviceId=dev1;SharedAccessKey={KEY_A}", ctrl.ValueConnectStr);

            ctrl.AddDeviceId(new List<string> { "" });
            // An empty ID yields "DeviceID" followed by 32 lowercase hex digits, and each key is
            // Base64 of 32 random bytes.
            Assert.Matches("^DeviceID[0-9a-f]{32}$", ctrl.ValueDeviceID);
            Assert.Equal(32, Convert.FromBase64String(ctrl.ValuePrimaryKey).Length);
            Assert.Equal(32, Convert.FromBase64String(ctrl.ValueSecondaryKey).Length);

            string strGenerated = ctrl.ValueDeviceID;
            // A duplicate ID fails with AggregateException, and the values from the previous
            // successful add stay in place.
            Assert.Throws<AggregateException>(() => ctrl.AddDeviceId(new List<string> { "dev1" }));
            Assert.Equal(strGenerated, ctrl.ValueDeviceID);
        }

        [Fact]
        public async Task Add_WithoutManager_ThrowsArgumentNullWithFixedMessage()
        {
            CAzureIoTHubDeviceRegistCtrl ctrl = Subscribe(new CAzureIoTHubDeviceRegistCtrl());
            ArgumentNullException ex = await Assert.ThrowsAsync<ArgumentNullException>(() => ctrl.AddDeviceIdSync(new List<string> { "dev1" }));
            Assert.Contains(E_ARGUMENTNULLEXCEPTION, ex.Message);

            ctrl = Connect();
            // After Dispose, adding fails exactly as it does on a control that was never
            // connected.
            ctrl.Dispose();
            ex = await Assert.ThrowsAsync<ArgumentNullException>(() => ctrl.AddDeviceIdSync(new List<string> { "dev1" }));
            Assert.Contains(E_ARGUMENTNULLEXCEPTION, ex.Message);
        }

        [Fact]
        public async Task Update_ChangesListedKeys_AndRefusesUnknownOrMissingId()
        {
            CAzureIoTHubDeviceRegistCtrl ctrl = Connect();
            ctrl.AddDeviceId(new List<string> { "dev1", KEY_A, KEY_A });
            ctrl.UpDateDevice(new List<string> { "dev1", KEY_B, KEY_B });
            await ctrl.GetDeviceListSync();
            Assert.Equal(KEY_B, ctrl.DevicesList[0, CDefineService.DEVARY_ITEM_PRIMKEY]);
            Assert.Equal(KEY_B, ctrl.DevicesList[0, CDefineService.DEVARY_ITEM_SECNKEY]);

            // An unknown ID raises InvalidOperationException, while an empty list raises
            // ArgumentException before any device is looked up.
            await Assert.ThrowsAsync<InvalidOperationException>(() => ctrl.UpDateDeviceSync(new List<string> { "nodev" }));
            await Assert.ThrowsAsync<ArgumentException>(() => ctrl.UpDateDeviceSync(new List<string>()));
        }

        [Fact]
        public async Task Delete_RemovesDeviceAndClearsValues_AndRefusesUnknownId()
        {
            CAzureIoTHubDeviceRegistCtrl ctrl = Connect();
            ctrl.AddDeviceId(new List<string> { "dev1" });
            ctrl.AddDeviceId(new List<string> { "dev2" });
            await ctrl.DeleteDeviceSync("dev1");
            // After a delete, ValueDeviceID still names the deleted device, while the keys and the
            // connection string are cleared to "".
            Assert.Equal("dev1", ctrl.ValueDeviceID);
            Assert.Equal("", ctrl.ValuePrimaryKey);
            Assert.Equal("", ctrl.ValueSecondaryKey);
            Assert.Equal("", ctrl.ValueConnectStr);
            await ctrl.GetDeviceListSync();
            Assert.Equal(1, ctrl.DevicesList.GetLength(0));
            Assert.Equal("dev2", ctrl.DevicesList[0, CDefineService.DEVARY_ITEM_ID]);

            // Deleting the same ID a second time is refused, because it is no longer registered.
            await Assert.ThrowsAsync<InvalidOperationException>(() => ctrl.DeleteDeviceSync("dev1"));
        }
    }
}
