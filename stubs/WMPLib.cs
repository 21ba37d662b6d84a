// Stand-in for WMPLib (the COM interop of Windows Media Player): WindowsMediaPlayer with URL,
// controls.play/pause/stop, playState and the PlayStateChange event. It plays no sound: it keeps
// the URL and the play state and raises PlayStateChange with the new state on every change, as the
// player does (1 stopped, 2 paused, 3 playing, 10 ready after a new URL).
namespace WMPLib
{
    public enum WMPPlayState
    {
        wmppsUndefined = 0,
        wmppsStopped = 1,
        wmppsPaused = 2,
        wmppsPlaying = 3,
        wmppsScanForward = 4,
        wmppsScanReverse = 5,
        wmppsBuffering = 6,
        wmppsWaiting = 7,
        wmppsMediaEnded = 8,
        wmppsTransitioning = 9,
        wmppsReady = 10,
        wmppsReconnecting = 11,
        wmppsLast = 12
    }

    public delegate void _WMPOCXEvents_PlayStateChangeEventHandler(int NewState);

    public interface IWMPControls
    {
        void play();
        void pause();
        void stop();
    }

    public class WindowsMediaPlayer
    {
        private readonly Controls _controls;
        private string _url = string.Empty;

        public WindowsMediaPlayer()
        {
            _controls = new Controls(this);
        }

        public event _WMPOCXEvents_PlayStateChangeEventHandler PlayStateChange;

        public WMPPlayState playState { get; private set; }

        public IWMPControls controls { get { return _controls; } }

        /// <summary>A new URL ends what was playing; the player is then ready for play().</summary>
        public string URL
        {
            get { return _url; }
            set
            {
                _url = value ?? string.Empty;
                SetState(_url.Length > 0 ? WMPPlayState.wmppsReady : WMPPlayState.wmppsUndefined);
            }
        }

        private void SetState(WMPPlayState state)
        {
            if (playState == state)
            {
                return;
            }
            playState = state;
            var handler = PlayStateChange;
            if (handler != null)
            {
                handler((int)state);
            }
        }

        private class Controls : IWMPControls
        {
            private readonly WindowsMediaPlayer _player;

            public Controls(WindowsMediaPlayer player)
            {
                _player = player;
            }

            public void play()
            {
                if (_player._url.Length > 0)
                {
                    _player.SetState(WMPPlayState.wmppsPlaying);
                }
            }

            public void pause()
            {
                if (_player.playState == WMPPlayState.wmppsPlaying)
                {
                    _player.SetState(WMPPlayState.wmppsPaused);
                }
            }

            public void stop()
            {
                if (_player.playState == WMPPlayState.wmppsPlaying || _player.playState == WMPPlayState.wmppsPaused)
                {
                    _player.SetState(WMPPlayState.wmppsStopped);
                }
            }
        }
    }
}
