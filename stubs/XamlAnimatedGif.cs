// Stand-in for XamlAnimatedGif, which no registry here serves: AnimationBehavior.SourceUri loads a GIF's frames
// with WPF's GifBitmapDecoder and shows them in turn on the Image, once, stopping on the last frame; the Loaded
// attached event is raised once the frames are in, and GetAnimator gives their progress to any thread.
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Markup;
using System.Windows.Threading;

[assembly: XmlnsDefinition("https://github.com/XamlAnimatedGif/XamlAnimatedGif", "XamlAnimatedGif")]

namespace XamlAnimatedGif
{
    public static class AnimationBehavior
    {
        public static readonly DependencyProperty SourceUriProperty = DependencyProperty.RegisterAttached(
            "SourceUri", typeof(Uri), typeof(AnimationBehavior), new PropertyMetadata(null, SourceUriChanged));

        private static readonly DependencyProperty AnimatorProperty = DependencyProperty.RegisterAttached(
            "Animator", typeof(Animator), typeof(AnimationBehavior));

        public static readonly RoutedEvent LoadedEvent = EventManager.RegisterRoutedEvent(
            "Loaded", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(AnimationBehavior));

        public static void SetSourceUri(Image image, Uri value) => image.SetValue(SourceUriProperty, value);

        public static Animator GetAnimator(DependencyObject obj) => (Animator)obj.GetValue(AnimatorProperty);

        public static void AddLoadedHandler(DependencyObject d, RoutedEventHandler handler) => (d as UIElement)?.AddHandler(LoadedEvent, handler);

        private static void SourceUriChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Loading waits for the dispatcher, so the handlers set after the source in XAML are in place.
            if (d is Image image && e.NewValue is Uri uri)
                image.Dispatcher.BeginInvoke(new Action(() => Load(image, uri)));
        }

        private static void Load(Image image, Uri uri)
        {
            var decoder = new GifBitmapDecoder(uri, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            var animator = new Animator(image, decoder);
            image.SetValue(AnimatorProperty, animator);
            image.RaiseEvent(new RoutedEventArgs(LoadedEvent, image));
            animator.Play();
        }
    }

    public class Animator
    {
        private readonly Image image;
        private readonly BitmapDecoder decoder;
        private readonly DispatcherTimer timer;
        private int currentFrameIndex;

        internal Animator(Image image, BitmapDecoder decoder)
        {
            this.image = image;
            this.decoder = decoder;
            FrameCount = decoder.Frames.Count;
            image.Source = decoder.Frames[0];
            timer = new DispatcherTimer(DispatcherPriority.Render, image.Dispatcher);
            timer.Tick += (s, e) => ShowFrame(currentFrameIndex + 1);
        }

        public int FrameCount { get; }

        public int CurrentFrameIndex => Volatile.Read(ref currentFrameIndex);

        internal void Play()
        {
            if (FrameCount > 1)
                ShowFrame(0);
        }

        private void ShowFrame(int index)
        {
            timer.Stop();
            image.Source = decoder.Frames[index];
            Volatile.Write(ref currentFrameIndex, index);
            if (index == FrameCount - 1)
                return;
            timer.Interval = TimeSpan.FromMilliseconds(Math.Max(20, 10 * GetDelay(decoder.Frames[index])));
            timer.Start();
        }

        /// <summary>The frame's delay in hundredths of a second, from its graphic control extension.</summary>
        private static int GetDelay(BitmapFrame frame)
        {
            var metadata = frame.Metadata as BitmapMetadata;
            return metadata != null && metadata.ContainsQuery("/grctlext/Delay") ? Convert.ToInt32(metadata.GetQuery("/grctlext/Delay")) : 10;
        }
    }
}
