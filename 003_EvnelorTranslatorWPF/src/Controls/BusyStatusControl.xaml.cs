/*
 * Defines the ring animation's options and a user control that runs one of two storyboards from
 * its imageSource element, chosen by AnimationType, only while the control is shown on screen.
 * Loaded, Unloaded, IsVisibleChanged and a self-binding on Visibility all lead to UpdateStoryboard
 * or StopStoryboard, which start or stop the storyboard held in _rotateStoryBoard. Changing
 * AnimationType stops the current storyboard before replacing it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace Evnelor.Translator.WPF.Controls
{
    public enum AnimationType
    {
        Continuous,
        Discrete,
    }

    public enum BusyStatusSize
    {
        Tiny,
        Small,
        Medium,
        Large,
        Giant,
    }

    public partial class BusyStatusControl : UserControl
    {
        /// <summary>
        /// Holds the storyboard in use. The AnimationType callback stops it before replacing it, so
        /// the old animation cannot keep running unreachable.
        /// </summary>
        private Storyboard _rotateStoryBoard;

        public bool IsActive
        {
            // True only while the control is visible itself and shown within a visible, connected
            // tree.
            get { return IsVisible && Visibility == Visibility.Visible; }
        }

        public AnimationType AnimationType
        {
            get { return (AnimationType)GetValue(AnimationTypeProperty); }
            set { SetValue(AnimationTypeProperty, value); }
        }

        public BusyStatusSize BusyStatusSize
        {
            get { return (BusyStatusSize)GetValue(BusyStatusSizeProperty); }
            set { SetValue(BusyStatusSizeProperty, value); }
        }

        public Visibility VisibleBusyStatusSize
        {
            get { return (Visibility)GetValue(VisibleProperty); }
            set { SetValue(VisibleProperty, value); }
        }

        public static readonly DependencyProperty BusyStatusSizeProperty =
            DependencyProperty.Register("BusyStatusSize", typeof(BusyStatusSize), typeof(BusyStatusControl),
                new UIPropertyMetadata(BusyStatusSize.Medium));
        public static readonly DependencyProperty AnimationTypeProperty =
            DependencyProperty.Register("AnimationType", typeof(AnimationType), typeof(BusyStatusControl),
                new UIPropertyMetadata(AnimationType.Continuous, OnAnimationTypeChanged));

        private static void OnAnimationTypeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = d as BusyStatusControl;
            if (control == null) return;

            control.StopStoryboard();
            // Discrete picks the "discrete" resource and every other value picks "spin".
            // UpdateStoryboard then starts the new one only if the control is active.
            control._rotateStoryBoard = (Storyboard)control.imageSource.FindResource(control.AnimationType == AnimationType.Discrete ? "discrete" : "spin");
            control.UpdateStoryboard();
        }

        /// <summary>
        /// Bound one-way to the control's own Visibility in the constructor, so a change of
        /// Visibility reaches UpdateStoryboard through this callback.
        /// </summary>
        public static readonly DependencyProperty VisibleProperty =
            DependencyProperty.Register("Visible", typeof(Visibility), typeof(BusyStatusControl),
                new UIPropertyMetadata(OnVisiblePropertyChanged));

        private static void OnVisiblePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var busyStatusControl = d as BusyStatusControl;
            if (busyStatusControl != null) busyStatusControl.UpdateStoryboard();
        }

        public BusyStatusControl()
        {
            InitializeComponent();

            // Looked up after InitializeComponent, which creates imageSource. AnimationType
            // normally still holds its default, Continuous, at this point, so this is usually
            // "spin"; later assignments go through OnAnimationTypeChanged.
            _rotateStoryBoard = (Storyboard)imageSource.FindResource(this.AnimationType == AnimationType.Discrete ? "discrete" : "spin");
            IsVisibleChanged += OnIsVisibleChanged;
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;

            var binding = new System.Windows.Data.Binding("Visibility")
            {
                Source = this,
                Mode = System.Windows.Data.BindingMode.OneWay
            };
            SetBinding(VisibleProperty, binding);
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            // Stopping on unload keeps the animation from running while the control is detached.
            // OnLoaded restarts it if the control is active.
            StopStoryboard();
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (IsActive)
            {
                BeginStoryboard();
            }
        }

        private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            UpdateStoryboard();
        }

        private void UpdateStoryboard()
        {
            if (IsActive)
            {
                BeginStoryboard();
            }
            else
            {
                StopStoryboard();
            }
        }

        private void StopStoryboard()
        {
            _rotateStoryBoard.Stop(this);
        }

        private void BeginStoryboard()
        {
            // Begun as controllable, which Stop(this) needs in order to stop it later.
            _rotateStoryBoard.Begin(this, true);
        }
    }
}
