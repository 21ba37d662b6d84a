/*
 * Registers key combinations with Windows and runs each one's Action when its WM_HOTKEY arrives.
 * The constructor registers at once. All instances share one static table from Id to HotKey, which
 * the single message filter uses to find the instance whose Id came in wParam; that filter is
 * hooked to ComponentDispatcher on the first registration. Unregister, or Dispose, releases the
 * native registration and drops the table entry if it still points to this instance.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Input;
using System.Windows.Interop;

namespace UnManaged
{
    /// <summary>
    /// System-wide keyboard hot key (user32 RegisterHotKey). WM_HOTKEY arrives in the message
    /// queue of the thread that registered it, so keys are made on the UI thread.
    /// </summary>
    public class HotKey : IDisposable
    {
        [DllImport("user32.dll")]
        private static extern bool RegisterHotKey(IntPtr hWnd, int id, UInt32 fsModifiers, UInt32 vlc);

        [DllImport("user32.dll")]
        private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

        public const int WmHotKey = 0x0312;

        /// <summary>
        /// The table and the message filter are created together the first time Register runs; a
        /// later HotKey with the same Id replaces the earlier entry.
        /// </summary>
        private static Dictionary<int, HotKey> _dictHotKeyToCallBackProc;
        private bool _disposed = false;

        public Key Key { get; private set; }
        public KeyModifier KeyModifiers { get; private set; }
        public Action<HotKey> Action { get; private set; }
        /// <summary>
        /// Virtual key code + modifiers * 0x10000, so one key combination has one id.
        /// </summary>
        public int Id { get; private set; }

        public HotKey(Key k, KeyModifier keyModifiers, Action<HotKey> action)
        {
            Key = k;
            KeyModifiers = keyModifiers;
            Action = action;
            Register();
        }

        public bool Register()
        {
            int virtualKeyCode = KeyInterop.VirtualKeyFromKey(Key);
            // With virtual key 0x26 and a modifier value of 2, Id is 0x20026; Windows returns this
            // id in wParam of WM_HOTKEY.
            Id = virtualKeyCode + ((int)KeyModifiers * 0x10000);
            bool result = RegisterHotKey(IntPtr.Zero, Id, (UInt32)KeyModifiers, (UInt32)virtualKeyCode);

            if (_dictHotKeyToCallBackProc == null)
            {
                _dictHotKeyToCallBackProc = new Dictionary<int, HotKey>();
                ComponentDispatcher.ThreadFilterMessage += new ThreadMessageEventHandler(ComponentDispatcherThreadFilterMessage);
            }
            _dictHotKeyToCallBackProc[Id] = this;
            return result;
        }

        public bool Unregister()
        {
            HotKey hotKey;
            // Only the instance that owns the entry removes it, so disposing a replaced HotKey
            // leaves the newer one's callback in place.
            if (_dictHotKeyToCallBackProc != null && _dictHotKeyToCallBackProc.TryGetValue(Id, out hotKey) && hotKey == this)
                _dictHotKeyToCallBackProc.Remove(Id);
            return UnregisterHotKey(IntPtr.Zero, Id);
        }

        /// <summary>
        /// Reads the stored form "Modifier;Key", e.g. "Ctrl;Up" or "Alt, Ctrl;PageUp".
        /// </summary>
        public static bool TryParse(string s, out KeyModifier km, out Key k)
        {
            km = KeyModifier.None;
            k = Key.None;
            string[] parts = (s ?? "").Split(';');
            // Enum.TryParse reads comma-separated names as combined flag values and, with true,
            // ignores case; text without exactly one semicolon, or naming no key, fails.
            return parts.Length == 2
                && Enum.TryParse(parts[0].Trim(), true, out km)
                && Enum.TryParse(parts[1].Trim(), true, out k)
                && k != Key.None;
        }

        private static void ComponentDispatcherThreadFilterMessage(ref MSG msg, ref bool handled)
        {
            // A message another filter has already handled is left alone, and an id not in the
            // table is passed on unhandled.
            if (!handled && msg.message == WmHotKey)
            {
                HotKey hotKey;
                if (_dictHotKeyToCallBackProc.TryGetValue((int)msg.wParam, out hotKey))
                {
                    if (hotKey.Action != null)
                        hotKey.Action.Invoke(hotKey);
                    handled = true;
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                    Unregister();
                _disposed = true;
            }
        }
    }
}
