using System.Linq;
using System.Threading;

namespace SpheroRAW
{
    /// <summary>
    /// SpheroDevice with events: a background thread reads the link through receive() and
    /// raises the answered messages, the asynchronous messages and the loss of the link.
    /// </summary>
    public class SpheroDevice2 : SpheroDevice
    {
        public event OnNewSpheroMessageDelegate OnNewSpheroMessage;
        public event OnNewSpheroAsyncMessageDelegate OnNewSpheroAsyncMessage;
        public event OnSpheroDisconnectedDelegate OnSpheroDisconnected;

        Thread _pump;
        volatile bool _run;

        public SpheroDevice2(string name) : base(name)
        {
        }

        public override void connect(bool bNonBlocking = false)
        {
            base.connect(bNonBlocking);
            if (state() == SpheroState.Connected && _pump == null)
            {
                _run = true;
                _pump = new Thread(Pump) { IsBackground = true, Name = "Sphero receive" };
                _pump.Start();
            }
        }

        public override void disconnect()
        {
            // Closing the link ends a blocked read, then the thread is joined; a read that was
            // under way when the link closed leaves no Connected state behind.
            _run = false;
            base.disconnect();
            Thread t = _pump;
            _pump = null;
            if (t != null && t != Thread.CurrentThread) t.Join(2000);
            _state = SpheroState.Disconnected;
        }

        private void Pump()
        {
            while (_run)
            {
                receive();
                if (state() != SpheroState.Connected)
                {
                    // The link was lost without disconnect()
                    if (_run)
                    {
                        _run = false;
                        _pump = null;
                        OnSpheroDisconnected?.Invoke();
                    }
                    break;
                }
                // Handled messages are dropped by the next receive()
                foreach (SpheroMessage msg in messages.Values.ToArray())
                {
                    if (msg.isAnswered && !msg.isHandled)
                    {
                        OnNewSpheroMessage?.Invoke(msg);
                        msg.isHandled = true;
                    }
                }
                foreach (SpheroMessage msg in asyncMessages.ToArray())
                {
                    if (!msg.isHandled)
                    {
                        OnNewSpheroAsyncMessage?.Invoke(msg);
                        msg.isHandled = true;
                    }
                }
            }
        }
    }
}
