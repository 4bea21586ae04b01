/*
 * Lets the user find a Bluetooth LE cadence sensor, pick one, watch its live stroke rate and keep
 * its address in the app settings. A scan started by the scan button feeds OnLeScan, which fills
 * an observable device list that a nested adapter shows. A tap on a row closes any open link,
 * connects through a fresh GATT callback and stores the address. The callback discovers the
 * cadence service, turns on notifications and turns each measurement into strokes per minute on
 * the status text. OnResume reconnects to the stored address and resumes a paused scan, while
 * OnPause stops scanning and closes the link; device objects whose native handle is zero count as
 * gone and are pruned from the list.
 */
using Android.App;
using Android.Bluetooth;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Widget;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Xamarin.Essentials;
using WelvoTor.CrewNerd.Common;
using AndroidX.AppCompat.App;
using AlertDialog = AndroidX.AppCompat.App.AlertDialog;

namespace WelvoTor.CrewNerd
{
    [Activity(Label = "Vaaka Cadence Sensor", Icon = "@drawable/crewnerdicon", Exported = false)]
    public class VaakaSettingsActivity : AppCompatActivity, BluetoothAdapter.ILeScanCallback
    {
        public static new readonly string TAG = typeof(VaakaSettingsActivity).Name;
        /// <summary>
        /// Service UUID that the scan filters on and that OnServicesDiscovered looks up; the
        /// characteristic below is the one whose notifications carry stroke counts.
        /// </summary>
        private static readonly Java.Util.UUID CadenceService = Java.Util.UUID.FromString("00001816-0000-1000-8000-00805f9b34fb");
        private static readonly Java.Util.UUID CadenceCharacteristic = Java.Util.UUID.FromString("00002a5b-0000-1000-8000-00805f9b34fb");
        /// <summary>
        /// Descriptor that must be written with the enable-notification value before the sensor
        /// sends any changes.
        /// </summary>
        private static readonly Java.Util.UUID ClientCharacteristicConfig = Java.Util.UUID.FromString("00002902-0000-1000-8000-00805f9b34fb");
        /// <summary>
        /// Request code matched in OnActivityResult for the enable-Bluetooth prompt.
        /// </summary>
        private const int RequestEnableBt = 100;

        /// <summary>
        /// Filter array passed to StartLeScan, so only devices advertising the cadence service are
        /// reported.
        /// </summary>
        private readonly Java.Util.UUID[] cadenceUuid = new Java.Util.UUID[] { CadenceService };
        private BluetoothAdapter btAdapter;
        private TextView textDeviceStatus;
        private ListView listDevices;

        /// <summary>
        /// Shared with DeviceListAdapter, which redraws the list on every change to this
        /// collection.
        /// </summary>
        private ObservableCollection<BluetoothDevice> devices;
        /// <summary>
        /// The device currently connected or being connected; CloseConnection disposes it and sets
        /// it to null.
        /// </summary>
        private BluetoothDevice selectedDevice;
        /// <summary>
        /// Tracks whether the user turned scanning on; it stays true across OnPause so OnResume can
        /// restart the scan.
        /// </summary>
        private bool isScanning;

        public override bool OnSupportNavigateUp()
        {
            return OnNavigateUp();
        }
        /// <summary>
        /// Stops any scan and closes the link before finishing, since both the scan callback and
        /// the GATT connection are tied to this activity.
        /// </summary>
        public override bool OnNavigateUp()
        {
            Android.Util.Log.Info(TAG, "VaakaSettingsActivity: OnNavigateUp");
            if (isScanning && btAdapter != null)
            {
                btAdapter.StopLeScan(this);
            }
            CloseConnection();
            Finish();
            return true;
        }

        /// <summary>
        /// Runs for each advertisement the scan reports, often many times per device. Disposed
        /// entries are pruned first, so a device whose old wrapper was disposed can be added again
        /// under the same address; otherwise each address is listed once.
        /// </summary>
        public void OnLeScan(BluetoothDevice device, int rssi, byte[] scanRecord)
        {
            RemoveUnavailableDevices();

            if (!devices.Any(d => SameDevice(device, d)))
            {
                Android.Util.Log.Info(TAG, $"VaakaSettingsActivity: device detected - name={device.Name}, addr={device.Address}");
                devices.Add(device);
            }
        }

        protected override void OnCreate(Bundle bundle)
        {
            Android.Util.Log.Info(TAG, $"VaakaSettingsActivity: OnCreate");
            base.OnCreate(bundle);

            devices = new ObservableCollection<BluetoothDevice>();
            isScanning = false;

            if (Model.Instance.Settings.HideStatus)
            {
                Window.SetFlags(Android.Views.WindowManagerFlags.Fullscreen, Android.Views.WindowManagerFlags.Fullscreen);
            }

            SetContentView(Resource.Layout.VaakaSettingsActivity);
            SupportActionBar.SetDisplayHomeAsUpEnabled(true);

            TextView activeLabel = FindViewById<TextView>(Resource.Id.textVersion);
            activeLabel.SetTextColor(Color.Goldenrod);

            FindViewById<Button>(Resource.Id.buttonDelete).Click += BtnDelete_Click;
            FindViewById<Button>(Resource.Id.buttonScan).Click += BtnScan_Click;
            FindViewById<Button>(Resource.Id.buttonInfo).Click += BtnInfo_Click;

            textDeviceStatus = FindViewById<TextView>(Resource.Id.textDeviceStatus);
            textDeviceStatus.Text = string.Empty;

            listDevices = FindViewById<ListView>(Resource.Id.listDevices);
            listDevices.SetFooterDividersEnabled(false);
            listDevices.ItemClick += ListDevices_ItemClick;
            listDevices.Adapter = new DeviceListAdapter(this, devices);

            // Asked only while no sport is set; cancelling leaves it unset, so the question comes
            // back on the next OnCreate.
            if (Model.Instance.Settings.ActivityType == ActivityType.NotSet)
            {
                new AlertDialog.Builder(this)
                .SetTitle("Please select your paddling sport")
                .SetIcon(Resource.Drawable.questionicon)
                .SetSingleChoiceItems(new string[] { "Kayak", "Canoe / SUP / Pacific Outrigger", "Dragonboat" }, -1, new EventHandler<DialogClickEventArgs>((s, e) =>
                {
                    // e.Which is the tapped row: 0 gives Kayak, 1 Canoe, 2 DragonBoat, and
                    // anything else falls back to Canoe.
                    Model.Instance.Settings.ActivityType = e.Which switch
                    {
                        0 => ActivityType.Kayak,
                        1 => ActivityType.Canoe,
                        2 => ActivityType.DragonBoat,
                        _ => ActivityType.Canoe
                    };
                    ((Dialog)s).Dismiss();
                }))
                .SetCancelable(true)
                .Create()
                .Show();
            }
        }
        protected override void OnResume()
        {
            Android.Util.Log.Info(TAG, $"VaakaSettingsActivity: OnResume");

            base.OnResume();

            BluetoothManager btMgr = (BluetoothManager)GetSystemService(BluetoothService);
            btAdapter = btMgr.Adapter;
            // With no adapter or Bluetooth switched off, the system prompt asks the user to enable
            // it; the answer arrives in OnActivityResult.
            if (btAdapter == null || !btAdapter.IsEnabled)
            {
                Intent intent = new Intent(BluetoothAdapter.ActionRequestEnable);
                StartActivityForResult(intent, RequestEnableBt);
            }

            string addr = Model.Instance.Settings.VaakaDeviceAddress;
            if (!String.IsNullOrEmpty(addr) && btAdapter != null)
            {
                // The stored address is colon-separated hex, so "0A:1B:2C:3D:4E:5F" becomes the
                // six bytes 0x0A, 0x1B, 0x2C, 0x3D, 0x4E, 0x5F for GetRemoteDevice. Since OnPause
                // closes the link, this reconnects on every resume.
                byte[] address = addr.Split(':').Select(s => byte.Parse(s, System.Globalization.NumberStyles.HexNumber)).ToArray();
                selectedDevice = btAdapter.GetRemoteDevice(address);
                ConnectToSelectedDevice();
            }

            // A scan that OnPause stopped goes on where it was.
            if (isScanning)
            {
                btAdapter.StartLeScan(cadenceUuid, this);
            }

            SetControlStates();
        }
        protected override void OnPause()
        {
            Android.Util.Log.Info(TAG, $"VaakaSettingsActivity: OnPause");

            base.OnPause();
            // The scan stops while the screen is hidden or gone, so no OnLeScan reaches it.
            if (isScanning && btAdapter != null)
            {
                btAdapter.StopLeScan(this);
            }
            // The link is closed on every pause; OnResume opens it again from the stored address.
            CloseConnection();
        }
        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [Android.Runtime.GeneratedEnum] Android.Content.PM.Permission[] grantResults)
        {
            Platform.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }
        protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            Android.Util.Log.Info(TAG, $"VaakaSettingsActivity: OnActivityResult - requestCode={requestCode}, resultCode={resultCode}");

            switch (requestCode)
            {
                case RequestEnableBt:
                    // Declining the prompt finishes the activity; accepting only refreshes the
                    // controls.
                    if (resultCode == Result.Ok)
                    {
                        SetControlStates();
                    }
                    else
                    {
                        Finish();
                    }
                    break;
            }
        }

        /// <summary>
        /// Compares by address, ignoring case. A wrapper with a zero Handle has been disposed and
        /// can't be read, so it never matches; once pruned, a fresh wrapper for the same address
        /// can be listed.
        /// </summary>
        private static bool SameDevice(BluetoothDevice d1, BluetoothDevice d2)
        {
            if (d1.Handle == IntPtr.Zero || d2.Handle == IntPtr.Zero)
            {
                return false;
            }
            return String.Equals(d1.Address, d2.Address, StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Toggles the scan. Starting clears the list, so only devices heard in this scan show up.
        /// </summary>
        private void BtnScan_Click(object sender, EventArgs e)
        {
            if (!isScanning)
            {
                Android.Util.Log.Info(TAG, $"VaakaSettingsActivity: start scanning");
                isScanning = true;
                devices.Clear();
                btAdapter.StartLeScan(cadenceUuid, this);
            }
            else
            {
                Android.Util.Log.Info(TAG, $"VaakaSettingsActivity: stop scanning");
                isScanning = false;
                btAdapter.StopLeScan(this);
            }

            SetControlStates();
        }
        /// <summary>
        /// Any failure to open the browser is ignored.
        /// </summary>
        private async void BtnInfo_Click(object sender, EventArgs e)
        {
            try
            {
                await Browser.OpenAsync("https://www.vaakacadence.com/", BrowserLaunchMode.SystemPreferred);
            }
            catch
            {
            }
        }
        /// <summary>
        /// Clearing the stored address stops OnResume from reconnecting; the status text clears
        /// because SetControlStates then finds no selected device.
        /// </summary>
        private void BtnDelete_Click(object sender, EventArgs e)
        {
            Android.Util.Log.Info(TAG, $"VaakaSettingsActivity: delete pairing");

            CloseConnection();
            SetControlStates();
            Model.Instance.Settings.VaakaDeviceAddress = string.Empty;
        }
        private void ListDevices_ItemClick(object sender, AdapterView.ItemClickEventArgs e)
        {
            // If the previous selection came from this list, closing disposes that list entry,
            // leaving it with a zero Handle until the next prune. A tap on the selected entry
            // itself keeps that object, so it is connected again instead of pruned.
            if (selectedDevice == devices[e.Position])
            {
                selectedDevice = null;
            }
            CloseConnection();
            selectedDevice = devices[e.Position];
            SetControlStates();
            // Only a live wrapper is connected and saved. A tap on an entry already disposed by
            // CloseConnection leaves that object selected but unconnected and unsaved, and
            // SetControlStates has just pruned it from the list.
            if (selectedDevice.Handle != IntPtr.Zero)
            {
                ConnectToSelectedDevice();
                Model.Instance.Settings.VaakaDeviceAddress = selectedDevice.Address;
            }
        }

        private void CloseConnection()
        {
            Android.Util.Log.Info(TAG, $"VaakaSettingsActivity: CloseConnection");

            // The calling thread, the UI thread for every caller here, waits 500 ms between
            // Disconnect and Close.
            if (deviceGatt != null)
            {
                deviceGatt.Disconnect();
                System.Threading.Thread.Sleep(500);
                deviceGatt.Close();
                deviceGatt.Dispose();
                deviceGatt = null;
            }
            // Disposing the device wrapper zeroes its Handle; if the same object sits in the
            // device list, the next prune removes it.
            if (selectedDevice != null)
            {
                selectedDevice.Dispose();
                selectedDevice = null;
            }
        }
        /// <summary>
        /// Finds and removes one disposed entry at a time, so the collection is never changed
        /// during enumeration; each removal raises CollectionChanged and a list redraw.
        /// </summary>
        private void RemoveUnavailableDevices()
        {
            BluetoothDevice remove;
            do
            {
                remove = devices.FirstOrDefault(d => d.Handle == IntPtr.Zero);
                if (remove != null)
                {
                    devices.Remove(remove);
                }
            } while (remove != null);
        }
        private BluetoothGatt deviceGatt;
        private void ConnectToSelectedDevice()
        {
            Android.Util.Log.Info(TAG, $"VaakaSettingsActivity: ConnectToSelectedDevice");

#pragma warning disable CA1416
            // autoConnect is true, so the system keeps trying until the sensor is in range. On
            // Android M and later the LE transport is forced. Each connection gets a new callback,
            // so the stroke count and time start from zero.
            if (Build.VERSION.SdkInt >= BuildVersionCodes.M)
            {
                deviceGatt = selectedDevice.ConnectGatt(this, true, new VaakaCallback(this, textDeviceStatus), BluetoothTransports.Le);
            }
            else
            {
                deviceGatt = selectedDevice.ConnectGatt(this, true, new VaakaCallback(this, textDeviceStatus));
            }
#pragma warning restore CA1416
        }
        /// <summary>
        /// Prunes disposed entries, then shows the selected device's name and address, or blanks
        /// them and the status when no live device is selected. The scan button label follows
        /// isScanning.
        /// </summary>
        private void SetControlStates()
        {
            RemoveUnavailableDevices();

            TextView tbName = FindViewById<TextView>(Resource.Id.textDeviceName);
            TextView tbAddr = FindViewById<TextView>(Resource.Id.textDeviceAddress);

            if (selectedDevice != null && selectedDevice.Handle != IntPtr.Zero)
            {
                tbName.Text = selectedDevice.Name;
                tbAddr.Text = selectedDevice.Address;
            }
            else
            {
                tbName.Text = string.Empty;
                tbAddr.Text = string.Empty;
                textDeviceStatus.Text = string.Empty;
            }

            FindViewById<Button>(Resource.Id.buttonScan).Text = isScanning ? "Stop Scanning" : "Start Scanning";
        }

        /// <summary>
        /// Receives GATT events on a Bluetooth binder thread, so every status update goes through
        /// RunOnUiThread.
        /// </summary>
        private class VaakaCallback : BluetoothGattCallback
        {
            private readonly Activity context;
            private readonly TextView textStatus;
            /// <summary>
            /// Latest connection status and state, kept to prefix each stroke-rate readout.
            /// </summary>
            private GattStatus gattStatus;
            private ProfileState profileState;
            /// <summary>
            /// Stroke counter and event time from the previous measurement; a rate is computed only
            /// when the counter changes.
            /// </summary>
            private int lastStrokeCount;
            private int lastStrokeTime;

            public VaakaCallback(Activity context, TextView textStatus)
            {
                this.context = context;
                this.textStatus = textStatus;
            }
            public override void OnCharacteristicChanged(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic)
            {
                if (characteristic.Uuid.CompareTo(CadenceCharacteristic) == 0)
                {
                    int offset = 0;

                    // The first byte is a flag set telling which optional fields follow, so the
                    // offset moves past each field that is present.
                    int flag = (int)characteristic.GetIntValue(GattFormat.Uint8, offset);
                    offset += 1;

                    if ((flag & 0b00000001) != 0)
                    {
                        // flag bit 0 - wheel revolutions are present
                        offset += 6;
                    }
                    // Bit 1 means a 16-bit cumulative stroke count and a 16-bit time of the last
                    // stroke follow.
                    if ((flag & 0b00000010) != 0)
                    {
                        int strokeCount = (int)characteristic.GetIntValue(GattFormat.Uint16, offset);
                        offset += 2;
                        int lastTime = (int)characteristic.GetIntValue(GattFormat.Uint16, offset);
                        offset += 2;
                        if (strokeCount != lastStrokeCount)
                        {
                            // The 16-bit timer wraps, so a time not greater than the previous one
                            // adds 65536. Example: previous 65000, now 500 gives 500 + 65536 -
                            // 65000 = 1036 ticks, 1036 / 1024 ≈ 1.012 s, and 60 / 1.012 rounds to
                            // 59 strokes per minute; 2048 ticks give 2 s and 30.
                            float t = lastTime > lastStrokeTime ? lastTime - lastStrokeTime : lastTime + 65536 - lastStrokeTime;
                            t /= 1024.0f;
                            var strokeRate = (int)Math.Round(60.0f / t);

                            lastStrokeCount = strokeCount;
                            lastStrokeTime = lastTime;

                            context.RunOnUiThread(() =>
                            {
                                textStatus.Text = $"{profileState} ({gattStatus}) SR={strokeRate}";
                            });
                        }
                    }
                }
            }

            public override void OnConnectionStateChange(BluetoothGatt gatt, GattStatus status, ProfileState newState)
            {
                Android.Util.Log.Info(VaakaSettingsActivity.TAG, $"VaakaSettingsActivity: OnConnectionStateChange gattStatus={status}, state={newState}");

                gattStatus = status;
                profileState = newState;

                // A successful connect starts service discovery; a disconnect or any failed status
                // closes the GATT client.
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
                // Shown on every state change; this replaces any stroke-rate text until the next
                // measurement arrives.
                context.RunOnUiThread(() =>
                {
                    textStatus.Text = $"{newState} ({status})";
                });
            }

            public override void OnServicesDiscovered(BluetoothGatt gatt, GattStatus status)
            {
                Android.Util.Log.Info(VaakaSettingsActivity.TAG, $"VaakaSettingsActivity: OnServicesDiscovered");

                // Nothing is enabled if discovery failed or the service or characteristic is
                // missing.
                if (status == GattStatus.Success)
                {
                    var service = gatt.Services.FirstOrDefault(s => s.Uuid.CompareTo(CadenceService) == 0);
                    BluetoothGattCharacteristic cadenceChar = null;
                    if (service != null)
                    {
                        Android.Util.Log.Info(VaakaSettingsActivity.TAG, $"VaakaSettingsActivity: OnServicesDiscovered - found HR service");
                        cadenceChar = service.Characteristics.FirstOrDefault(c => c.Uuid.CompareTo(CadenceCharacteristic) == 0);
                    }

                    // Notifications need both steps: SetCharacteristicNotification routes changes
                    // to this callback locally, and writing the descriptor tells the sensor to
                    // send them.
                    if (cadenceChar != null)
                    {
                        gatt.SetCharacteristicNotification(cadenceChar, true);
                        var descriptor = cadenceChar.GetDescriptor(ClientCharacteristicConfig);
                        descriptor.SetValue(BluetoothGattDescriptor.EnableNotificationValue.ToArray());
                        gatt.WriteDescriptor(descriptor);
                    }
                }
            }
        }
        /// <summary>
        /// Shows the shared device collection as two-line rows of name and address, with item ids
        /// equal to positions.
        /// </summary>
        private class DeviceListAdapter : BaseAdapter<BluetoothDevice>
        {
            private readonly ObservableCollection<BluetoothDevice> items;
            private readonly Activity context;

            public DeviceListAdapter(Activity context, ObservableCollection<BluetoothDevice> items)
            {
                this.context = context;
                this.items = items;
                // The collection changes on the scan callback thread, so the redraw is posted to
                // the UI thread.
                this.items.CollectionChanged += (s, e) => this.context.RunOnUiThread(() => NotifyDataSetChanged());
            }
            public override int Count => items.Count;
            public override BluetoothDevice this[int position] => items[position];
            public override long GetItemId(int position)
            {
                return position;
            }
            /// <summary>
            /// Any exception from the base check makes the row disabled.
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
            public override Android.Views.View GetView(int position, Android.Views.View convertView, Android.Views.ViewGroup parent)
            {
                // Reuses a recycled row when one is given; otherwise a new row is inflated from
                // the built-in two-line layout and excluded from accessibility.
                Android.Views.View view = convertView;
                if (view == null)
                {
                    view = context.LayoutInflater.Inflate(Android.Resource.Layout.SimpleListItem2, null);
                    view.ImportantForAccessibility = Android.Views.ImportantForAccessibility.No;
                    view.SetAccessibilityDelegate(new Android.Views.View.AccessibilityDelegate());
                }
                // A disposed entry can't be read, so its row shows blank text until the next prune
                // removes it.
                if (items[position].Handle != IntPtr.Zero)
                {
                    view.FindViewById<TextView>(Android.Resource.Id.Text1).Text = items[position].Name;
                    view.FindViewById<TextView>(Android.Resource.Id.Text2).Text = items[position].Address;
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
