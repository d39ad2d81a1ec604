/*
 * Splash window whose Loaded handler fetches the GIF animator and shows the assembly version.
 * IsGifLoaded must be true before CanClose is read, because the animator is only set once the GIF
 * has loaded.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Reflection;
using XamlAnimatedGif;

namespace Zalrazo {
    /// <summary>
    /// Interaction logic for AnimatedSplashScreen.xaml
    /// </summary>
    public partial class AnimatedSplashScreen : Window {
        private Animator _animator;

        public AnimatedSplashScreen() {
            InitializeComponent();
        }

        private void AnimatedGif_Loaded(object sender, RoutedEventArgs e) {
            _animator = AnimationBehavior.GetAnimator(AnimatedGif);
            TxtBlockVersion.Text = $"Version {Assembly.GetExecutingAssembly().GetName().Version.ToString(3)}";
        }

        public bool CanClose => _animator.CurrentFrameIndex == _animator.FrameCount - 1;

        public bool IsGifLoaded => _animator != null;
    }
}
