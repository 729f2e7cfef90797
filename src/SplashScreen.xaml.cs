/*
 * Fades this splash window in, holds it, then hands off to the app and closes it. Each step starts
 * from the previous one's completion event, beginning when the window loads.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
namespace WEBSetupKB
{
    /// <summary>
    /// Interaction logic for SplashScreen.xaml
    /// </summary>
    public partial class SplashScreen : Window
    {
        public SplashScreen()
        {
            InitializeComponent();
        }

        private void SplashScreen_Loaded(object sender, RoutedEventArgs e)
        {
            DoubleAnimation animation = new DoubleAnimation(0, 1, TimeSpan.FromSeconds(1));
            animation.Completed += new EventHandler(animation_Completed);
            this.BeginAnimation(Window.OpacityProperty, animation);
        }

        private void animation_Completed(object sender, EventArgs e)
        {
            // The two-second hold starts only after the one-second fade ends, so the splash shows
            // for about three seconds in all.
            DispatcherTimer MyTimer = new DispatcherTimer();
            MyTimer.Interval = TimeSpan.FromSeconds(2.0);
            MyTimer.Tick += new EventHandler(TimerTick);
            MyTimer.Start();
        }

        private void TimerTick(object sender, EventArgs e)
        {
            DispatcherTimer MyTimer = (DispatcherTimer)sender;
            // Stopping keeps the timer from ticking again every two seconds.
            MyTimer.Stop();
            MyTimer.Tick -= new EventHandler(TimerTick);
            App.SetVisible();
            this.Close();
        }
    }
}
