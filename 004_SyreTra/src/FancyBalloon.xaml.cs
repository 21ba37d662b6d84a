/*
 * Custom tray balloon for a Hardcodet TaskbarIcon that exposes title, text and image path as
 * dependency properties for its XAML to bind. The constructor registers for the icon's
 * balloon-closing event. That handler marks the event handled and sets isClosing, after which
 * hovering no longer resets the icon's close timer. OnFadeOutCompleted finishes the job by closing
 * the parent Popup when a fade-out animation reports completion.
 */
using System;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace SyreTra
{
    public partial class FancyBalloon
    {
        /// <summary>
        /// Set when the balloon-closing event arrives and never reset, so hovering cannot extend
        /// the balloon's life after that point.
        /// </summary>
        private bool isClosing;

        public static readonly DependencyProperty BalloonTextProperty = DependencyProperty.Register(
            "BalloonText", typeof(string), typeof(FancyBalloon), new FrameworkPropertyMetadata(""));

        public static readonly DependencyProperty BalloonTitleProperty = DependencyProperty.Register(
            "BalloonTitle", typeof(string), typeof(FancyBalloon), new FrameworkPropertyMetadata(""));

        public static readonly DependencyProperty ImageUriProperty = DependencyProperty.Register(
            "ImageUri", typeof(string), typeof(FancyBalloon));

        public string BalloonText
        {
            get { return (string)GetValue(BalloonTextProperty); }
            set { SetValue(BalloonTextProperty, value); }
        }

        public string BalloonTitle
        {
            get { return (string)GetValue(BalloonTitleProperty); }
            set { SetValue(BalloonTitleProperty, value); }
        }

        public string ImageUri
        {
            get { return (string)GetValue(ImageUriProperty); }
            set { SetValue(ImageUriProperty, value); }
        }

        public FancyBalloon()
        {
            // The resource indexer yields null for a missing key, so ToString throws if the
            // application resources lack a CompanyLogoPath entry.
            ImageUri = App.Current.Resources["CompanyLogoPath"].ToString();

            InitializeComponent();
            Hardcodet.Wpf.TaskbarNotification.TaskbarIcon.AddBalloonClosingHandler(this, OnBalloonClosing);
        }

        private void OnBalloonClosing(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            isClosing = true;
        }

        private void imgClose_MouseDown(object sender, MouseButtonEventArgs e)
        {
            var taskbarIcon = Hardcodet.Wpf.TaskbarNotification.TaskbarIcon.GetParentTaskbarIcon(this);
            // Asks the owning icon to close the balloon, which raises the closing event handled in
            // OnBalloonClosing.
            taskbarIcon.CloseBalloon();
        }

        private void grid_MouseEnter(object sender, MouseEventArgs e)
        {
            if (isClosing)
                return;
            var taskbarIcon =
                Hardcodet.Wpf.TaskbarNotification.TaskbarIcon.GetParentTaskbarIcon(this);
            // Restarts the icon's auto-close countdown so the balloon stays open while the pointer
            // is over it.
            taskbarIcon.ResetBalloonCloseTimer();
        }

        private void OnFadeOutCompleted(object sender, EventArgs e)
        {
            // Assumes Parent is the Popup hosting the balloon; the cast throws otherwise.
            var pp = (Popup)Parent;
            pp.IsOpen = false;
        }
    }
}
