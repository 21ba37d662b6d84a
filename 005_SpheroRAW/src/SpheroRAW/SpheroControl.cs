/*
 * Manages one SpheroDevice2 connection and turns its sensor stream into events. Connect hooks the
 * device's message, async and disconnect events, connects, waits, then sends setup commands and
 * turns on streaming. Disconnect stops streaming, puts the device to sleep and unhooks the message
 * handlers. Each streaming packet is parsed into six 16-bit readings, wrapped, sent to
 * OnNewStreamingData and kept in _last. The SamplingRate setter computes _divisor, which
 * SetDataStreaming sends to the device, so the rate must be set before streaming is enabled.
 */
using System;
using System.Linq;
using System.Threading;
using System.Diagnostics;
using Evvarix.Helpers;

namespace SpheroRAW
{
 public class SpheroControl : IDisposable
{
    /// <summary>
    /// Sent as the stream count argument when streaming is enabled.
    /// </summary>
    const int STREAM_COUNT = 0;
    /// <summary>
    /// Divided by the sampling rate to get the divisor sent to the device.
    /// </summary>
    const UInt16 MAX_FREQUENCY = 400;

    UInt16 _divisor;
    UInt16 _samplingRate;
    SpheroDevice2 _device;
    bool _disposed;

    public OnNewStreamingDataDelegate OnNewStreamingData;
    public OnSpheroDisconnectedDelegate OnControllerDisconnected;

    /// <summary>
    /// Reset to an empty sample when Connect starts from Disconnected, and replaced after each
    /// streaming packet.
    /// </summary>
    SpheroStreamingData _last;
    // Async mask
    UInt32 _asyncMask;
    string _name;
    public string Name
    {
        get => _name;
        private set => _name = value;
    }

    public UInt16 SamplingRate
    {
        get
        {
            return _samplingRate;
        }
        // Values of 20 or more are stored as 20. For example, 2 gives a divisor of 400 / 2 = 200,
        // and 50 becomes 20, giving a divisor of 20.
        set
        {
            if (value >= 20)
            {
                value = 20;
            }
            _samplingRate = value;
            _divisor = (UInt16)(SpheroControl.MAX_FREQUENCY / _samplingRate);
        }
    }
    public bool isConnected
    {
        get
    {
        if (_device.state () == SpheroState.Connected)
            return true;
            else
            return false;
    }
    }
    /// <summary>
    /// Stays false after the first successful connect, even across Disconnect, so auto-reconnect
    /// and the option-flag query are sent only once per instance.
    /// </summary>
    bool firstTime = true;

    public SpheroControl (string name )
    {
        this.Name = name;
        _device = new SpheroDevice2 (name);
        _disposed = false;
        _asyncMask = 0;

        // The constructor throws unless the new device reports Disconnected.
        if (_device.state () != SpheroState.Disconnected)
            throw new ArgumentNullException("Device not paired!");
    }

    public bool Connect ()
    {

        // Every Connect resets the rate to 2 (divisor 200), replacing any value set before.
        SamplingRate = 2;
        if (_device.state () == SpheroState.Disconnected)
        {
            // Register for sphero message (once, also after the link was lost without Disconnect)
            _device.OnNewSpheroMessage -= new OnNewSpheroMessageDelegate(NewMessageHandler);
            _device.OnNewSpheroMessage += new OnNewSpheroMessageDelegate(NewMessageHandler);
            _device.OnNewSpheroAsyncMessage -= new OnNewSpheroAsyncMessageDelegate(NewAsyncMessageHandler);
            _device.OnNewSpheroAsyncMessage += new OnNewSpheroAsyncMessageDelegate(NewAsyncMessageHandler);
            _device.OnSpheroDisconnected -= new OnSpheroDisconnectedDelegate(SpheroDisconnectedHandler);
            _device.OnSpheroDisconnected += new OnSpheroDisconnectedDelegate(SpheroDisconnectedHandler);
            // Removing each handler before adding it keeps one subscription per handler across
            // repeated connects.
            _last = new SpheroStreamingData();
        }

        _device.connect (false);

        // The state is checked only once after this fixed wait, so a link still coming up makes
        // Connect return false.
        Thread.Sleep (200); // Give some time to connect

        if (_device.state () == SpheroState.Connected)
        {
            if (firstTime)
            {
                _device.setAutoReconnect (true, 3);
                _device.getPermanentOptionFlags ();
                firstTime = false;
            }
            // Initial sphero settings (has to be sent after disconnect)
            _device.ping ();
            _device.setStabilisation (false);
            _device.setRGBLedOutput (0x00, 0x00, 0x00, false);
            _device.setPowerNotification (true);
            _device.setBackLEDOutput (100);
            // Streaming is started last, so it uses the divisor set at the top of Connect.
            SetDataStreaming (true);
            return true;
        }
        return false;
    }

    public bool Disconnect ()
    {
        bool ret = false;
        // Device Connected?
        if (_device.state() == SpheroState.Connected)
        {
            // Streaming is stopped and sleep is sent while the link is still up. The disconnect
            // handler stays subscribed, so OnControllerDisconnected still fires afterwards.
            SetDataStreaming (false);
            _device.sleep (0, 0, 0);
            // Deattach from events
            _device.OnNewSpheroMessage -= new OnNewSpheroMessageDelegate(NewMessageHandler);
            _device.OnNewSpheroAsyncMessage -= new OnNewSpheroAsyncMessageDelegate(NewAsyncMessageHandler);
            ret = true;
        }
        // disconnect is called in every state, but the result is true only if the device was
        // connected.
        _device.disconnect ();
        return ret;
    }

    private void SetDataStreaming (bool val)
    {
        if (val)
        {
            // Clear async mask
            _asyncMask = 0;
            // Mask 1
            // IMU pitch, roll and yaw angles
            _asyncMask |= 0x70000;
            // X-, Y-, Z-Accelerometer
            _asyncMask |= 0x0E000;
            // The two masks are ORed together. The parser reads the angles first and the
            // accelerometer values second.
            _device.setDataStreaming (_divisor, 1, _asyncMask, STREAM_COUNT);
        }
        else
        {
            // The mask is 0, so no sensor fields are requested.
            _device.setDataStreaming (_samplingRate, 2, 0, 0x01 );
        }

    }

    /// <summary>
    /// Synchronous replies are received here but ignored.
    /// </summary>
    private void NewMessageHandler (SpheroMessage msg)
    {
    }
    public void SpheroDisconnectedHandler ()
    {
        if (OnControllerDisconnected != null)
            OnControllerDisconnected.Invoke ();
    }
    public void ping ()
    {
        _device.ping ();
    }
    private void NewAsyncMessageHandler (SpheroMessage msg)
    {
        switch (msg.asyncResponseCode)
        {
            case AsyncResponseIdCode.SensorDataStreaming:
                {
                    SpheroStreamingData d = new SpheroStreamingData();
                    byte[] buffer = msg.data.ToArray();
                    int i = 0;
                    // Each reading is two bytes, and i++ moves the offset to 0, 2, 4, 6, 8 and 10,
                    // which needs a payload of at least 12 bytes.
                    d.IMUPitchAngle = BitConverterR.ToInt16 (buffer, 2 * i++);
                    d.IMURollAngle = BitConverterR.ToInt16 (buffer, 2 * i++);
                    d.IMUYawAngle = BitConverterR.ToInt16 (buffer, 2 * i++);
                    d.AccelerationX = BitConverterR.ToInt16 (buffer, 2 * i++);
                    d.AccelerationY = BitConverterR.ToInt16 (buffer, 2 * i++);
                    d.AccelerationZ = BitConverterR.ToInt16 (buffer, 2 * i++);
                    SpheroStreamingLightData coloredData = new SpheroStreamingLightData(d);
                    
                    // Notify subscribers
                    if (OnNewStreamingData != null)
                    {
                       // Subscribers see the new sample before _last is updated.
                       OnNewStreamingData(coloredData);
                    }

                    _last = coloredData.s;
                }
                break;
            case AsyncResponseIdCode.PowerNotification:
                {
                    // The first data byte is cast to POWER_STATE and printed by its name.
                    Debug.Print(String.Format("Power Notfication:{0}",((POWER_STATE)msg.data[0]).ToString("G")));
                }
                break;
            case AsyncResponseIdCode.CollisionDetected:
                {
                    Debug.Print("Collision detected!");
                }
                break;
            case AsyncResponseIdCode.PreSleepWarning10Sec:
                {
                    Debug.Print("Sleep Warning!");
                }
                break;
        }


    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        // The flag makes repeated Dispose calls do nothing. When disposing is false, the object is
        // only marked disposed and Disconnect is not called.
        if (!_disposed)
        {
            if (disposing)
            {
                this.Disconnect();
            }
            _disposed = true;
        }
    }
}
}
