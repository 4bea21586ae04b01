/*
 * Lets the user scan for Bluetooth LE heart-rate monitors, pick one and watch its live readings,
 * and keeps the chosen device's address in the shared settings. The scan is filtered to the
 * heart-rate service. OnLeScan adds each new device to an observable collection, and the nested
 * list adapter watches that collection and redraws on the UI thread. Picking a device, or resuming
 * with a saved address, opens a GATT connection. The nested callback for that connection finds the
 * heart-rate characteristic, turns on notifications and writes each reading into the status text.
 * The connection and selected device are released on pause, on navigate-up, before a new pick and
 * on delete. Device objects disposed this way are recognised by a zero Handle and purged from the
 * list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Android.App;
using Android.Bluetooth;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.App;
using Java.Util;

namespace WelvoTor.CrewNerd
{
    /// <summary>
    /// The activity is also the LE scan callback, so StartLeScan and StopLeScan are both given this
    /// same instance; stopping a scan names the callback object that started it.
    /// </summary>
    [Activity(Label = "Bluetooth HR Monitor", Icon = "@drawable/crewnerdicon", Exported = false)]
    public class BleSettingsActivity : AppCompatActivity, BluetoothAdapter.ILeScanCallback
    {
        /// <summary>
        /// Request code that ties the system prompt to enable Bluetooth to its answer in
        /// OnActivityResult.
        /// </summary>
        private const int RequestEnableBt = 100;

        public static readonly string TAG = typeof(BleSettingsActivity).Name;

        /// <summary>
        /// These are the standard Bluetooth GATT identifiers for the Heart Rate service, the Heart
        /// Rate Measurement characteristic and the Client Characteristic Configuration descriptor,
        /// in 128-bit base-UUID form.
        /// </summary>
        private static readonly UUID HeartRateService = UUID.FromString("0000180d-0000-1000-8000-00805f9b34fb");
        private static readonly UUID HeartRateCharacteristic = UUID.FromString("00002a37-0000-1000-8000-00805f9b34fb");
        private static readonly UUID ClientCharacteristicConfig = UUID.FromString("00002902-0000-1000-8000-00805f9b34fb");

        /// <summary>
        /// Filter handed to StartLeScan, so only devices that advertise the heart-rate service
        /// reach OnLeScan.
        /// </summary>
        private readonly UUID[] hrmUuid = { HeartRateService };

        /// <summary>
        /// Fetched in OnResume and may be null when the phone has no Bluetooth adapter.
        /// </summary>
        private BluetoothAdapter btAdapter;
        private TextView textDeviceStatus;
        ListView listDevices;
        /// <summary>
        /// Shared with DeviceListAdapter, which reads it directly and redraws whenever it changes.
        /// </summary>
        private ObservableCollection<BluetoothDevice> devices;     
        private BluetoothDevice selectedDevice;      
        /// <summary>
        /// OnPause stops the scan but leaves this flag set, so OnResume can start it again; only
        /// the scan button clears it.
        /// </summary>
        private bool isScanning;               
        /// <summary>
        /// Open GATT client for selectedDevice, or null; CloseConnection releases it.
        /// </summary>
        private BluetoothGatt deviceGatt;

        /// <summary>
        /// The action-bar up arrow goes through OnNavigateUp, so both exits stop the scan and close
        /// the connection the same way.
        /// </summary>
        public override bool OnSupportNavigateUp()
        {
            return OnNavigateUp();
        }

        public override bool OnNavigateUp()
        {
            Android.Util.Log.Info(TAG, "BleSettingsActivity: OnNavigateUp");

            if (isScanning && (btAdapter != null))
            {
                btAdapter.StopLeScan(this);
            }

            CloseConnection();
            Finish();
            return true;
        }

        /// <summary>
        /// Called for every advertisement received, so one device arrives many times; SameDevice
        /// compares addresses so each appears once in the list. Disposed entries are purged first
        /// so they do not stay on screen.
        /// </summary>
        public void OnLeScan(BluetoothDevice device, int rssi, byte[] scanRecord)
        {
            RemoveUnavailableDevices();
            if (!devices.Any(d => SameDevice(device, d)))
            {
                Android.Util.Log.Info(TAG, "BleSettingsActivity: device detected - name=" + device.Name + ", addr=" + device.Address);

                devices.Add(device);
            }
        }

        protected override void OnCreate(Bundle bundle)
        {
            Android.Util.Log.Info(TAG, "BleSettingsActivity: OnCreate");

            base.OnCreate(bundle);

            // The collection is built before the adapter is created below, because the adapter
            // subscribes to this same instance.
            devices = new ObservableCollection<BluetoothDevice>();
            isScanning = false;

            // The HideStatus setting makes the screen full-screen, hiding the status bar.
            if (Model.Instance.Settings.HideStatus)
            {
                Window.SetFlags(WindowManagerFlags.Fullscreen, WindowManagerFlags.Fullscreen);
            }

            SetContentView(Resource.Layout.BleSettingsLayout);

            SupportActionBar.SetDisplayHomeAsUpEnabled(true);

            var btActivatedLabel = FindViewById<TextView>(Resource.Id.labelActivated);
            btActivatedLabel.SetTextColor(Color.Goldenrod);

            var deleteButton = FindViewById<Button>(Resource.Id.buttonDelete);
            deleteButton.Click += BtnDelete_Click;
            var scanButton = FindViewById<Button>(Resource.Id.buttonScan);
            scanButton.Click += BtnScan_Click;

            textDeviceStatus = FindViewById<TextView>(Resource.Id.textDeviceStatus);
            textDeviceStatus.Text = string.Empty;

            listDevices = FindViewById<ListView>(Resource.Id.listDevices);
            listDevices.SetFooterDividersEnabled(false);
            listDevices.ItemClick += ListDevices_ItemClick;
            listDevices.Adapter = new DeviceListAdapter(this, devices);
        }

        protected override void OnResume()
        {
            Android.Util.Log.Info(TAG, "BleSettingsActivity: OnResume");

            base.OnResume();

            var manager = (BluetoothManager)GetSystemService(BluetoothService);
            btAdapter = manager.Adapter;
            // When Bluetooth is missing or off, the system enable prompt is shown and its answer
            // arrives in OnActivityResult. The reconnect below still runs whenever an adapter
            // object exists.
            if ((btAdapter == null) || (!btAdapter.IsEnabled))
            {
                Intent intent = new Intent(BluetoothAdapter.ActionRequestEnable);
                StartActivityForResult(intent, RequestEnableBt);
            }

            string btAddr = Model.Instance.Settings.BleHrmDeviceAddress;
            if (!string.IsNullOrEmpty(btAddr) && (btAdapter != null))
            {
                // The stored address is split on ':' and each part is parsed as hex, e.g.
                // "0A:1B:2C:3D:4E:5F" gives the six bytes 0x0A, 0x1B, 0x2C, 0x3D, 0x4E, 0x5F.
                byte[] addrBytes = btAddr.Split(':').Select(s => byte.Parse(s, System.Globalization.NumberStyles.HexNumber)).ToArray();
                // Gets a device object for the stored address directly, with no scan, so a saved
                // monitor reconnects each time the screen resumes.
                selectedDevice = btAdapter.GetRemoteDevice(addrBytes);
                ConnectToSelectedDevice();
            }

            // A scan that OnPause stopped goes on where it was.
            if (isScanning)
            {
                btAdapter.StartLeScan(hrmUuid, this);
            }

            SetControlStates();
        }

        protected override void OnPause()
        {
            Android.Util.Log.Info(TAG, "BleSettingsActivity: OnPause");

            base.OnPause();

            // The scan stops while the screen is hidden or gone, so no OnLeScan reaches it.
            if (isScanning && (btAdapter != null))
            {
                btAdapter.StopLeScan(this);
            }

            // This also disposes selectedDevice; OnResume rebuilds it from the stored address.
            CloseConnection();
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
            // Passes permission results to Xamarin.Essentials so any permission request it made
            // can complete.
            Xamarin.Essentials.Platform.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }

        protected override void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data)
        {
            Android.Util.Log.Info(TAG, String.Format("BleSettingsActivity: OnActivityResult - requestCode={0}, resultCode={1}", requestCode, resultCode));

            // If the user declines the enable prompt, the screen closes, because scanning needs
            // the adapter on. Other request codes are ignored.
            if (requestCode == RequestEnableBt)
            {
                if (resultCode == Result.Ok)
                {
                    SetControlStates();
                }
                else
                {
                    Finish();
                }

                return;
            }
        }
        /// <summary>
        /// A zero Handle marks a disposed wrapper, so its Address is never read and it never
        /// matches. Live devices match by address, ignoring case.
        /// </summary>
        private static bool SameDevice(BluetoothDevice d1, BluetoothDevice d2)
        {
            if ((d1.Handle == IntPtr.Zero) || (d2.Handle == IntPtr.Zero))
            {
                return false;
            }

            return string.Equals(d1.Address, d2.Address, StringComparison.OrdinalIgnoreCase);
        }

        private void BtnScan_Click(object sender, EventArgs e)
        {
            // Starting a scan empties the list, so it shows only devices from this scan. Stopping
            // keeps the list so a device can still be picked.
            if (!isScanning)
            {
                Android.Util.Log.Info(TAG, "BleSettingsActivity: start scanning");

                isScanning = true;
                devices.Clear();
                btAdapter.StartLeScan(hrmUuid, this);
            }
            else
            {
                Android.Util.Log.Info(TAG, "BleSettingsActivity: stop scanning");

                isScanning = false;                
                btAdapter.StopLeScan(this);                
            }

            SetControlStates();
        }

        private void BtnDelete_Click(object sender, EventArgs e)
        {
            Android.Util.Log.Info(TAG, "BleSettingsActivity: delete pairing");

            CloseConnection();
            SetControlStates();            

            // With the address cleared, OnResume no longer reconnects to any device.
            Model.Instance.Settings.BleHrmDeviceAddress = string.Empty;
        }

        private void ListDevices_ItemClick(object sender, AdapterView.ItemClickEventArgs e)
        {
            // Only one GATT client exists at a time, so the previous connection and device are
            // released before the new pick. CloseConnection disposes selectedDevice, and if that
            // object came from this list, its entry is left with a zero Handle and is purged by
            // RemoveUnavailableDevices. A tap on the selected entry itself keeps that object, so
            // it is connected again instead of purged.
            if (selectedDevice == devices[e.Position])
            {
                selectedDevice = null;
            }

            CloseConnection();

            selectedDevice = devices[e.Position];
            SetControlStates();

            // If the tapped entry was already disposed, nothing is connected or saved, and
            // SetControlStates has already purged that entry and blanked the fields.
            if (selectedDevice.Handle != IntPtr.Zero)
            {
                ConnectToSelectedDevice();

                Model.Instance.Settings.BleHrmDeviceAddress = selectedDevice.Address;
            }
        }

        /// <summary>
        /// Releases the GATT client and then the device object. The order matters, because the
        /// client belongs to the device connection.
        /// </summary>
        private void CloseConnection()
        {
            Android.Util.Log.Info(TAG, "BleSettingsActivity: CloseConnection");

            if (deviceGatt != null)
            {
                deviceGatt.Disconnect();
                // The 500 ms pause blocks the calling thread between Disconnect and Close, so the
                // disconnect request is issued before the client is released.
                System.Threading.Thread.Sleep(500);
                deviceGatt.Close();
                deviceGatt.Dispose();
                deviceGatt = null;
            }

            if (selectedDevice != null)
            {
                // Disposing the wrapper sets its Handle to zero. A list entry that is the same
                // object then draws blank and is removed by the next RemoveUnavailableDevices.
                selectedDevice.Dispose();
                selectedDevice = null;
            }
        }

        /// <summary>
        /// Removes entries one per pass, looking each time for the first zero-Handle entry, so the
        /// collection is never changed while it is being enumerated. Each removal raises
        /// CollectionChanged, and an empty list takes one pass.
        /// </summary>
        void RemoveUnavailableDevices()
        {
            BluetoothDevice device;
            do
            {
                device = devices.FirstOrDefault(d => d.Handle == IntPtr.Zero);
                if (device != null)
                {
                    devices.Remove(device);
                }
            } while (device != null);
        }

        private void ConnectToSelectedDevice()
        {
            Android.Util.Log.Info(TAG, "BleSettingsActivity: ConnectToSelectedDevice");

            // autoConnect true makes Android wait for the device to come in range instead of
            // failing at once. From API 23 the LE transport is requested explicitly.
            if (Build.VERSION.SdkInt >= BuildVersionCodes.M)
            {
                deviceGatt = selectedDevice.ConnectGatt(this, true, new BleCallback(this, textDeviceStatus), BluetoothTransports.Le);
            }
            else
            {
                deviceGatt = selectedDevice.ConnectGatt(this, true, new BleCallback(this, textDeviceStatus));
            }
        }

        /// <summary>
        /// Refreshes the labels from selectedDevice after purging disposed entries. The status text
        /// is cleared only when there is no valid selection, so a live heart-rate reading stays
        /// visible while connected.
        /// </summary>
        private void SetControlStates()
        {
            RemoveUnavailableDevices();

            var textDeviceName = FindViewById<TextView>(Resource.Id.textDeviceName);
            var textDeviceAddress = FindViewById<TextView>(Resource.Id.textDeviceAddress);
            if ((selectedDevice != null) && (selectedDevice.Handle != IntPtr.Zero))
            {
                textDeviceName.Text = selectedDevice.Name;
                textDeviceAddress.Text = selectedDevice.Address;
            }
            else
            {
                textDeviceName.Text = string.Empty;
                textDeviceAddress.Text = string.Empty;
                textDeviceStatus.Text = string.Empty;
            }

            var scanButton = FindViewById<Button>(Resource.Id.buttonScan);
            scanButton.Text = (isScanning) ? "Stop Scanning" : "Start Scanning";
        }

        /// <summary>
        /// GATT callbacks arrive off the UI thread, so each text update is posted with
        /// RunOnUiThread. The last status and state are kept so that heart-rate lines can show
        /// them.
        /// </summary>
        private class BleCallback : BluetoothGattCallback
        {
            private readonly Activity context;
            private readonly TextView textStatus;
            
            private GattStatus gattStatus;
            private ProfileState profileState;            

            public BleCallback(Activity context, TextView textStatus)
            {
                this.context = context;
                this.textStatus = textStatus;
            }

            public override void OnCharacteristicChanged(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic)
            {
                if (characteristic.Uuid.CompareTo(HeartRateCharacteristic) == 0)
                {
                    // Bit 0 of the flags byte picks the value width. With 0 the rate is one byte
                    // at offset 1, e.g. bytes 00 48 give 72. With 1 it is a little-endian UInt16
                    // at offset 1, e.g. 01 48 00 also give 72.
                    var format = ((characteristic.GetIntValue(GattFormat.Uint8, 0) & 0x1) != 0) ? GattFormat.Uint16 : GattFormat.Uint8;
                    var hr = characteristic.GetIntValue(format, 1);
                    context.RunOnUiThread(() => {textStatus.Text = string.Format("{0} ({1}) HR={2}", profileState, gattStatus, hr);});
                }
            }

            /// <summary>
            /// After a successful connect, services are discovered. A clean disconnect, or any
            /// error status, closes the client.
            /// </summary>
            public override void OnConnectionStateChange(BluetoothGatt gatt, GattStatus status, ProfileState newState)
            {
                Android.Util.Log.Info(TAG, String.Format("BleSettingsActivity: OnConnectionStateChange gattStatus={0}, state={1}", status, newState));

                gattStatus = status;
                profileState = newState;
                
                if (status == GattStatus.Success)
                {
                    if (newState == ProfileState.Connected)
                    {                    
                        gatt.DiscoverServices();
                    }
                    else if (newState == ProfileState.Disconnected)
                    {                    
                        gatt.Close();
                    }
                }
                else
                {
                    gatt.Close();
                }

                // The status line shows the state, then the status, e.g. "Connected (Success)".
                context.RunOnUiThread(() => { textStatus.Text = string.Format("{0} ({1})", newState, status); });
            }

            /// <summary>
            /// Notifications need two steps: enabling them locally, then writing the enable value
            /// to the sensor's configuration descriptor. Without that write the sensor sends no
            /// readings.
            /// </summary>
            public override void OnServicesDiscovered(BluetoothGatt gatt, GattStatus status)
            {
                Android.Util.Log.Info(TAG, "BleSettingsActivity: OnServicesDiscovered");

                if (status == GattStatus.Success)
                {
                    var heartRateService = gatt.Services.FirstOrDefault(s => s.Uuid.CompareTo(HeartRateService) == 0);
                    BluetoothGattCharacteristic heartRateChar = null;
                    if (heartRateService != null)
                    {
                        Android.Util.Log.Info(TAG, "BleSettingsActivity: OnServicesDiscovered - found HR service");

                        heartRateChar = heartRateService.Characteristics.FirstOrDefault(c => c.Uuid.CompareTo(HeartRateCharacteristic) == 0);
                    }

                    if (heartRateChar != null)
                    {
                        gatt.SetCharacteristicNotification(heartRateChar, true);
                        var desc = heartRateChar.GetDescriptor(ClientCharacteristicConfig);
                        desc.SetValue(BluetoothGattDescriptor.EnableNotificationValue.ToArray());
                        gatt.WriteDescriptor(desc);
                    }
                }
            }
        }

        /// <summary>
        /// Serves rows straight from the shared device collection. Changes may be made from the
        /// scan callback, so the adapter is told to redraw on the UI thread.
        /// </summary>
        private class DeviceListAdapter : BaseAdapter<BluetoothDevice>
        {
            private readonly Activity context;
            private readonly ObservableCollection<BluetoothDevice> items;

            public DeviceListAdapter(Activity context, ObservableCollection<BluetoothDevice> items) : base()
            {
                this.context = context;
                this.items = items;

                items.CollectionChanged += (s, e) => this.context.RunOnUiThread(() => NotifyDataSetChanged());
            }

            public override int Count
            {
                get { return items.Count; }
            }

            public override BluetoothDevice this[int position]
            {
                get { return items[position]; }
            }

            /// <summary>
            /// The position doubles as the id, so ids shift when an earlier entry is removed.
            /// </summary>
            public override long GetItemId(int position)
            {
                return position;
            }

            /// <summary>
            /// Any exception from the base check counts as a disabled row instead of reaching the
            /// list view.
            /// </summary>
            public override bool IsEnabled(int position)
            {
                try
                {
                    return base.IsEnabled(position);
                }
                catch (Exception)
                {
                    return false;
                }
            }

            /// <summary>
            /// Reuses convertView when it is given one. Otherwise it inflates the platform's
            /// two-line item, with the name in Text1 and the address in Text2, and hides its
            /// children from accessibility services.
            /// </summary>
            public override View GetView(int position, View convertView, ViewGroup parent)
            {
                View view = convertView;
                if (view == null)
                {
                    view = context.LayoutInflater.Inflate(Android.Resource.Layout.SimpleListItem2, null);
                    view.ImportantForAccessibility = ImportantForAccessibility.NoHideDescendants;
                    view.SetAccessibilityDelegate(new View.AccessibilityDelegate());
                }

                // A disposed entry draws blank until the next purge removes it.
                if (this.items[position].Handle != IntPtr.Zero)
                {
                    view.FindViewById<TextView>(Android.Resource.Id.Text1).Text = this.items[position].Name;
                    view.FindViewById<TextView>(Android.Resource.Id.Text2).Text = this.items[position].Address;
                }
                else
                {
                    view.FindViewById<TextView>(Android.Resource.Id.Text1).Text = string.Empty;
                    view.FindViewById<TextView>(Android.Resource.Id.Text2).Text = string.Empty;
                }

                return view;
            }
        }
    }
}
