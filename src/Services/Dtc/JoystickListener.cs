/*
 * Watches one bound joystick button through the winmm joystick API and raises ButtonPressed once
 * each time it goes down. Call SetBinding first, then Start. Start creates a 50 ms
 * DispatcherTimer, so ticks and the event run on the dispatcher of the thread that called Start.
 * The static helpers scan every device id, either to capture a binding from whatever button is
 * held or to count responding devices.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;

namespace DCSCockpitLauncher.Services.Dtc;

/// <summary>
/// Uses Windows MMSYSTEM joyGetPosEx (winmm.dll) to listen for joystick button presses.
/// </summary>
public class JoystickListener : IDisposable
{
    /// <summary>
    /// Sequential layout of thirteen ints for winmm; dwSize must hold the struct's size before each
    /// call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct JOYINFOEX
    {
        public int dwSize;
        public int dwFlags;
        public int dwXpos;
        public int dwYpos;
        public int dwZpos;
        public int dwRpos;
        public int dwUpos;
        public int dwVpos;
        public int dwButtons;
        public int dwButtonNumber;
        public int dwPOV;
        public int dwReserved1;
        public int dwReserved2;
    }

    [DllImport("winmm.dll", EntryPoint = "joyGetNumDevs")]
    private static extern int joyGetNumDevs();

    [DllImport("winmm.dll", EntryPoint = "joyGetPosEx")]
    private static extern int joyGetPosEx(int uJoyID, ref JOYINFOEX pji);

    private const int JOY_RETURNBUTTONS = 128;
    private const int JOYERR_NOERROR = 0;

    /// <summary>
    /// -1 marks unbound; IsBound needs both values non-negative.
    /// </summary>
    private int _deviceId = -1;
    private int _buttonIndex = -1;
    private DispatcherTimer? _pollTimer;
    /// <summary>
    /// Last sampled button state, used to detect the released-to-pressed edge.
    /// </summary>
    private bool _wasPressed;

    public event Action? ButtonPressed;

    public bool IsBound => _deviceId >= 0 && _buttonIndex >= 0;
    /// <summary>
    /// Shown one-based: device 0, button 4 reads "Joystick 1, Button 5".
    /// </summary>
    public string BindingDescription =>
        IsBound ? $"Joystick {_deviceId + 1}, Button {_buttonIndex + 1}" : "Not bound";

    /// <summary>
    /// Doesn't start polling or check ranges. A running timer picks up the new binding on its next
    /// tick. C# takes int shift counts modulo 32, so only indexes 0–31 address distinct bits.
    /// </summary>
    public void SetBinding(int deviceId, int buttonIndex)
    {
        _deviceId = deviceId;
        _buttonIndex = buttonIndex;
        LogService.Info($"[DTC] Joystick binding set: Device {deviceId}, Button {buttonIndex}");
    }

    public void ClearBinding()
    {
        _deviceId = -1;
        _buttonIndex = -1;
        Stop();
    }

    public void Start()
    {
        // No-op when unbound or already polling, so repeated calls never stack timers.
        if (!IsBound) return;
        if (_pollTimer != null) return;

        _pollTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(50)
        };
        _pollTimer.Tick += PollJoystick;
        _pollTimer.Start();
    }

    public void Stop()
    {
        _pollTimer?.Stop();
        _pollTimer = null;
    }

    private void PollJoystick(object? sender, EventArgs e)
    {
        if (!IsBound) return;

        var info = new JOYINFOEX
        {
            dwSize = Marshal.SizeOf<JOYINFOEX>(),
            dwFlags = JOY_RETURNBUTTONS
        };

        var result = joyGetPosEx(_deviceId, ref info);
        // A failed read, such as an unplugged device, skips the tick and keeps _wasPressed as it
        // was.
        if (result != JOYERR_NOERROR) return;

        // Example: _buttonIndex 2 and dwButtons 0b0101 give mask 0b0100, so the button is down.
        bool currentlyPressed = (info.dwButtons & (1 << _buttonIndex)) != 0;
        // Fires only on the edge, so holding the button raises the event once.
        if (currentlyPressed && !_wasPressed)
        {
            ButtonPressed?.Invoke();
        }
        _wasPressed = currentlyPressed;
    }

    /// <summary>
    /// Detect which joystick button is pressed (for binding capture).
    /// </summary>
    public static (int deviceId, int buttonIndex)? DetectButtonPress()
    {
        // Takes a single snapshot, so the caller must poll it while waiting for a press. It
        // returns the first responding device with any button down and that device's lowest set
        // bit. Example: dwButtons 0b0110 gives button 1. It returns null when nothing is pressed.
        var numDevs = joyGetNumDevs();
        for (int i = 0; i < numDevs; i++)
        {
            var info = new JOYINFOEX
            {
                dwSize = Marshal.SizeOf<JOYINFOEX>(),
                dwFlags = JOY_RETURNBUTTONS
            };

            if (joyGetPosEx(i, ref info) == JOYERR_NOERROR && info.dwButtons != 0)
            {
                for (int b = 0; b < 32; b++)
                {
                    if ((info.dwButtons & (1 << b)) != 0)
                        return (i, b);
                }
            }
        }
        return null; // No button pressed
    }

    /// <summary>
    /// Counts only the ids that answer without error, which can be fewer than joyGetNumDevs
    /// reports.
    /// </summary>
    public static int GetDeviceCount()
    {
        var numDevs = joyGetNumDevs();
        int count = 0;
        for (int i = 0; i < numDevs; i++)
        {
            var info = new JOYINFOEX { dwSize = Marshal.SizeOf<JOYINFOEX>(), dwFlags = JOY_RETURNBUTTONS };
            if (joyGetPosEx(i, ref info) == JOYERR_NOERROR)
                count++;
        }
        return count;
    }

    /// <summary>
    /// Stops the timer only; handlers subscribed to ButtonPressed stay attached.
    /// </summary>
    public void Dispose() => Stop();
}
