/*
 * Runs one pass of device jobs against the hub named by the first argument. It connects and checks
 * the connection, registers each device argument, and prints the list. It then updates the first
 * device registered, deletes every device registered in this run, and prints the list again. Each
 * step reads its result back from the control's Value properties. The exit code is 1 for missing
 * arguments or a failed connection, and 0 otherwise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace AzureIoTService.Example
{
    /// <summary>
    /// Runs each job of CAzureIoTHubDeviceRegistCtrl once against the hub of the connection
    /// string given: register, list, update, delete and list again.
    /// </summary>
    class Program
    {
        static async Task<int> Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("usage: dotnet run --project example -- \"<service connection string>\" [deviceId[:primaryKey:secondaryKey] ...]");
                return 1;
            }
            CAzureIoTHubDeviceRegistCtrl ctrl = new CAzureIoTHubDeviceRegistCtrl();
            // Messages the control reports reach the console here, with the exception's message
            // appended when one comes with them.
            ctrl.OnWriteLine += (strMessage, ex) => Console.WriteLine(ex == null ? strMessage : $"{strMessage}: {ex.Message}");
            try
            {
                ctrl.ConnectionStringService(args[0]);
                // Checking here means that a failing connection ends the run with exit code 1
                // before any device is added.
                await ctrl.CheckDeviceRegistSync();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Connection failed: {ex.Message}");
                return 1;
            }

            #region << Register >>
            // Without device IDs one empty entry is registered, so the library generates the ID
            // and keys.
            List<string> lstRegistered = new List<string>();
            // Each argument splits on ':' into the list AddDeviceId takes, for example
            // "dev1:keyA:keyB" gives three entries and "dev1" gives one.
            foreach (string strDevice in (args.Length > 1) ? args.Skip(1) : new[] { "" })
            {
                try
                {
                    ctrl.AddDeviceId(strDevice.Split(':').ToList());
                    // ValueDeviceID holds the ID actually registered, including a generated one,
                    // so the delete loop below can find it.
                    lstRegistered.Add(ctrl.ValueDeviceID);
                    Console.WriteLine($"Registered {ctrl.ValueDeviceID}: {ctrl.ValueConnectStr}");
                }
                catch (AggregateException ex)
                {
                    // AddDeviceId reports failures as AggregateException, so the cause, such as an
                    // ID already registered, is read from InnerException.
                    Console.WriteLine($"Register {strDevice} failed: {ex.InnerException.Message}");
                }
            }
            #endregion

            await WriteDevicesList(ctrl);

            #region << Update and delete >>
            if (lstRegistered.Count > 0)
            {
                // Only the first device registered is updated, and only its ID is given.
                ctrl.UpDateDevice(new List<string> { lstRegistered[0] });
                Console.WriteLine($"Updated {ctrl.ValueDeviceID}: new primary key {ctrl.ValuePrimaryKey}");
            }
            foreach (string strDeviceId in lstRegistered)
            {
                // Only the devices added in this run are deleted, so devices already on the hub
                // stay.
                await ctrl.DeleteDeviceSync(strDeviceId);
                Console.WriteLine($"Deleted {ctrl.ValueDeviceID}");
            }
            #endregion

            await WriteDevicesList(ctrl);
            ctrl.CloseAsync();
            ctrl.Dispose();
            return 0;
        }

        /// <summary>
        /// Lists the hub's devices, a line each: ID, connection state, status, connection string.
        /// </summary>
        static async Task WriteDevicesList(CAzureIoTHubDeviceRegistCtrl ctrl)
        {
            // DevicesList holds one row per device, with columns picked by the
            // CDefineService.DEVARY_ITEM_ constants, and it is null when the hub has no devices.
            await ctrl.GetDeviceListSync();
            string[,] aryList = ctrl.DevicesList;
            if (aryList == null)
            {
                Console.WriteLine("no devices");
                return;
            }
            for (int i = 0; i < aryList.GetLength(0); i++)
            {
                Console.WriteLine($"{aryList[i, CDefineService.DEVARY_ITEM_ID]}  {aryList[i, CDefineService.DEVARY_ITEM_CNCTSTATE]}  " +
                    $"{aryList[i, CDefineService.DEVARY_ITEM_STATUS]}  {aryList[i, CDefineService.DEVARY_ITEM_STRING]}");
            }
        }
    }
}
